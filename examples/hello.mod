MODULE Hello;
IMPORT InOut;
CONST Count = 5;
VAR i, total: INTEGER;
BEGIN
  total := 0;
  FOR i := 1 TO Count DO
    total := total + i * i
  END;
  InOut.WriteString("Hello from Modula-2. Sum of squares 1..5:");
  InOut.WriteInt(total, 4);
  InOut.WriteLn
END Hello.
