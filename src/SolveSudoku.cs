/*
 * Solves Sudoku puzzles from the command line, keeping each grid as a flat byte array of 81 cells
 * by 9 candidate flags, where the flag at 9*cell+digit says whether that digit is still open. Main
 * picks an action from the option, ReadSudoku fills a grid from stdin or a file in one of three
 * layouts, and Solve or Unique run RecursiveSolution, which alternates constraint elimination over
 * the groups in lines with branching on a cell with the fewest candidates. The Display methods
 * turn a grid back into text lines that WriteStrings sends to stdout or a new file. Static fields
 * carry state across the run: nlines sets how many constraint groups apply, verbose turns on
 * progress output, the elimination and branch counters feed Statist, and exitvalue collects the
 * process result. Main sets nlines and verbose before the solving call, because Elimination and
 * StatusCheck read them throughout.
 */
using System;
using System.IO;

namespace priralor.com {
    public class SolveSudoku {
        /// <summary>
        /// 81 cells times 9 digits; every grid array is this long and is indexed as 9*cell + digit,
        /// with digit 0 standing for the symbol 1.
        /// </summary>
        private const int nsud= 729;
        /// <summary>
        /// FORBIDDEN is 0, so a freshly allocated grid starts with every candidate ruled out until
        /// the reader sets its cells.
        /// </summary>
        private const byte FORBIDDEN= 0;
        private const byte POSSIBLE= 1;

        /// <summary>
        /// 27 groups are 9 rows, 9 columns and 9 boxes; 31 adds the four extra boxes blk10 to
        /// blk13. NLINES9BLK also sizes the 27-line long and possible displays.
        /// </summary>
        private const int NLINES9BLK= 27;
        private const int NLINES13BLK= 31;
        
        /// <summary>
        /// DEADEND means an Elimination call removed nothing; OVERDEFINED means some cell has no
        /// candidate left; CONFLICTUOUS means a digit has no open place in an active group.
        /// </summary>
        private enum Status { CONFLICTUOUS, DEADEND, OVERDEFINED, SOLVED, VALID }
        
        /// <summary>
        /// Set by -sv and -ev; makes RecursiveSolution and Elimination write each branch outcome
        /// and each pass's change count to stderr.
        /// </summary>
        private static bool verbose= false;

        /// <summary>
        /// Cell indices run row by row, so cell r*9+c sits in row r and column c, both counted from
        /// 0.
        /// </summary>
        private static int[] 
              row1= { 0, 1, 2, 3, 4, 5, 6, 7, 8 },
              row2= { 9, 10, 11, 12, 13, 14, 15, 16, 17},
              row3= { 18, 19, 20, 21, 22, 23, 24, 25, 26},
              row4= { 27, 28, 29, 30, 31, 32, 33, 34, 35},
              row5= { 36, 37, 38, 39, 40, 41, 42, 43, 44},
              row6= { 45, 46, 47, 48, 49, 50, 51, 52, 53},
              row7= { 54, 55, 56, 57, 58, 59,60, 61, 62},
              row8= { 63, 64, 65, 66, 67, 68, 69, 70, 71},
              row9= { 72, 73, 74, 75, 76, 77, 78, 79, 80};
    
              private static int[] 
              col1= { 0, 9, 18, 27, 36, 45, 54, 63, 72},
              col2= { 1, 10, 19, 28, 37, 46, 55, 64, 73},
              col3= { 2, 11, 20, 29, 38, 47, 56, 65, 74},
              col4= { 3, 12, 21, 30, 39, 48, 57, 66, 75},
              col5= { 4, 13, 22, 31, 40, 49, 58, 67, 76},
              col6= { 5, 14, 23, 32, 41, 50, 59, 68, 77},
              col7= { 6, 15, 24, 33, 42, 51, 60, 69, 78},
              col8= { 7, 16, 25, 34, 43, 52, 61, 70, 79},
              col9= { 8, 17, 26, 35, 44, 53, 62, 71, 80};
    
              /// <summary>
              /// blk10 to blk13 are the extra 3x3 boxes of the -e options, each one cell in from a
              /// corner of the grid; e.g. blk10 covers rows 1 to 3 and columns 1 to 3 counted from
              /// 0.
              /// </summary>
              private static int[] 
              blk1= { 0, 1, 2, 9, 10, 11, 18, 19, 20},
              blk2= { 3, 4, 5, 12, 13, 14, 21, 22, 23},
              blk3= { 6, 7, 8, 15, 16, 17, 24, 25, 26},
              blk4= { 27, 28, 29, 36, 37, 38, 45, 46, 47},
              blk5= { 30, 31, 32, 39, 40, 41, 48, 49, 50},
              blk6= { 33, 34, 35, 42, 43, 44, 51, 52, 53},
              blk7= { 54, 55, 56, 63, 64, 65, 72, 73, 74},
              blk8= { 57, 58, 59, 66, 67, 68, 75, 76, 77},
              blk9= { 60, 61, 62, 69, 70, 71, 78, 79, 80},
              blk10= { 10, 11, 12, 19, 20, 21, 28, 29, 30},
              blk11= { 14, 15, 16, 23, 24, 25, 32, 33, 34},
              blk12= { 46, 47, 48, 55, 56, 57, 64, 65, 66},
              blk13= { 50, 51, 52, 59, 60, 61, 68, 69, 70};
              
              /// <summary>
              /// Order matters: entries 0 to 26 are rows, columns and standard boxes and entries 27
              /// to 30 the extra boxes, so an nlines of 27 or 31 switches the extra boxes off or
              /// on.
              /// </summary>
              private static int[][] lines= {
                  row1, row2, row3, row4, row5, row6, row7, row8, row9,
                  col1, col2, col3, col4, col5, col6, col7, col8, col9,
                  blk1, blk2, blk3, blk4, blk5, blk6, blk7, blk8, blk9,
                  blk10, blk11, blk12, blk13
              };
              /// <summary>
              /// Read by Elimination and StatusCheck; Main raises it to 31 for the -e options.
              /// </summary>
              private static int nlines= NLINES9BLK;

              /// <summary>
              /// Counts every Elimination call in the run, including all of those made during
              /// Unique; Statist prints nothing while it is zero.
              /// </summary>
              private static int elimination= 0;
              /// <summary>
              /// branch[k] counts branches taken on cells with k candidates; only indices 2 to 9
              /// are ever incremented.
              /// </summary>
              private static int[] branch= new int[10];

              /// <summary>
              /// Process return value: 1 for a wrong argument count, 3 once any read or write
              /// fails; nothing resets it, so a later success still returns 3.
              /// </summary>
              private static int exitvalue= 0;

  /// <summary>
  /// Expects exactly an option and a file name, where "-" stands for stdin or stdout depending on
  /// the action.
  /// </summary>
  public static int Main(string[] args) {
    if (args != null && args.Length == 2) {
        byte[] sud= new byte[nsud];

        switch(args[0]) {
          // -ts forbids every candidate so each short cell prints ":", and -tl opens every
          // candidate so the long layout prints blank; reading either template back yields a grid
          // with all candidates open.
          case "-ts":
            SetAllForbidden(sud);
            WriteStrings(DisplayShort(sud), args[1]);
            break;
          case "-tl":
            SetAllPossible(sud);
            WriteStrings(DisplayLong(sud), args[1]);
            break;
          case "-c":
            // Nothing is printed when reading fails; ReadSudoku has already reported the cause to
            // stderr.
            if (ReadSudoku(args[1], sud)) {
                WriteStrings(DisplayShort(sud), "-");
                Console.WriteLine();
                WriteStrings(DisplayPossible(sud), "-");
            }
            break;
          case "-e":
            // The extra boxes are switched on before Solve or Unique runs, since Elimination and
            // StatusCheck consult nlines on every call.
            nlines= NLINES13BLK;
            Solve(args[1], Output.SHORTANDLONG);
            break;
          case "-el":
            nlines= NLINES13BLK;
            Solve(args[1], Output.LIST);
            break;
          case "-eq":
            nlines= NLINES13BLK;
            Solve(args[1], Output.SHORT);
            break;
          case "-eu":
            nlines= NLINES13BLK;
            Unique(args[1]);
            break;
          case "-ev":
            nlines= NLINES13BLK;
            verbose= true;
            Solve(args[1], Output.SHORTANDLONG);
            break;
          case "-s":
            Solve(args[1], Output.SHORTANDLONG);
            break;
          case "-sl":
            Solve(args[1], Output.LIST);
            break;
          case "-sq":
            Solve(args[1], Output.SHORT);
            break;
          case "-su":
            Unique(args[1]);
            break;
          case "-sv":
            verbose= true;
            Solve(args[1], Output.SHORTANDLONG);
            break;
          default:
            Console.WriteLine("Illegal option \"{0}\".", args[0]);
            break;
        }
        // Runs for every option, but prints only if some elimination happened.
        Statist();
    } else {
        // The first array is the usage text, the second the license notice; both go to stdout.
        string[][] s= {
            new String[] 
            { "USAGE: sudoku -<OPTION> <filename>",
              "    Requires: .NET Framework or mono.",
              "    <filename> can be a <destination>; \"-\" writes to stdout.",
              "    Or a <sourcefile>; \"-\" reads 9 lines with 9 characters from stdin.",
              "    RETURN VALUES: Successful: 0. More or less than 2 arguments, USAGE info",
              "    is written to stdout: 1. File IO error: 3. Messages are written to stderr.",
              "    A Sudoku is internally represented as an array of length 81x9 with",
              "    values POSSIBLE or FORBIDDEN. Also the following statuses are recognized:",
              "    CONFLICTUOUS, DEADEND, OVERDEFINED, SOLVED, and VALID.",
              "OPTION:",
              "  -ts      write short Sudoku template to <destination>.",
              "  -tl      write long Sudoku template to <destination>.",
              "  -c       read Sudoku from <sourcefile>, write short and long format to stdout.",
              "           Short and long format and simple 9x9 numeric block are recognized.",
              "  -s       solve Sudoku from <sourcefile>, write short format to stdout,",
              "           as possibilities and in long format.",
              "  -sl      solve Sudoku from <sourcefile>, write 81 digits to stdout.",
              "  -sq      solve Sudoku from <sourcefile>, write short format to stdout.",
              "  -su      solve Sudoku from <sourcefile> (not shown) and verify that",
              "           the solution is unique. Progress \".\"s are written to stdout.",
              "  -sv      as -s, write progress to stderr.",
              "  -e[lquv] Sudoku with 13 (a-m) i.s.o. 9 (a-i) block constraints.",
              "",
              "          a a a | b b b | c c c    : : : | : : : | : : :",
              "          a a a | b b b | c c c    : j j | j : k | k k :",
              "          a a a | b b b | c c c    : j j | j : k | k k :",
              "          ------|-------|------    ------|-------|------",
              "          d d d | e e e | f f f    : j j | j : k | k k :",
              "          d d d | e e e | f f f    : : : | : : : | : : :",
              "          d d d | e e e | f f f    : l l | l : m | m m :",
              "          ------|-------|------    ------|-------|------",
              "          g g g | h h h | i i i    : l l | l : m | m m :",
              "          g g g | h h h | i i i    : l l | l : m | m m :",
              "          g g g | h h h | i i i    : : : | : : : | : : :",
              "",
              ""
            },
            new String[]
            { "Copyright (C) 2010,2011 by Alex Example",
              "",
              "Permission is hereby granted, free of charge, to any person obtaining a copy",
              "of this software and associated documentation files (the \"Software\"), to deal",
              "in the Software without restriction, including without limitation the rights",
              "to use, copy, modify, merge, publish, distribute, sublicense, and/or sell",
              "copies of the Software, and to permit persons to whom the Software is",
              "furnished to do so, subject to the following conditions:",
              "",
              "The above copyright notice and this permission notice shall be included in",
              "all copies or substantial portions of the Software.",
              "",
              "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR",
              "IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY,",
              "FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE",
              "AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER",
              "LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM,",
              "OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN",
              "THE SOFTWARE."
            }
        };
        foreach (string[] r in s)
          foreach (string v in r) Console.WriteLine(v);
        exitvalue= 1;
    }
    return exitvalue; 
  }

/*******************************************************************/

  private enum Output { LIST, SHORT, SHORTANDLONG };

  /// <summary>
  /// Reads the puzzle, reports its state, solves it in place and prints the result in the chosen
  /// layout; a failed read ends it without output here.
  /// </summary>
  private static void Solve(string srcfname, Output output) {
    byte[] sud= new byte[nsud];
    if (ReadSudoku(srcfname, sud)) {
      // Eval writes candidate counts and status to stderr both before and after solving, so the
      // two lines can be compared.
      Eval("inputdata", sud);
      DateTime dt0= DateTime.Now;
      RecursiveSolution(sud);
      DateTime dt1= DateTime.Now;
      // The +1 keeps the rate finite when both readings are equal.
      Double d= TimeSpan.TicksPerSecond;
      // The rate is 60 * TicksPerSecond / elapsed ticks; with 10,000,000 ticks per second and 0.5
      // s elapsed it prints about 120 per minute.
      Console.Error.WriteLine("Recursive Solution in {0} seconds ({1:######.} per minute).",
                              (dt1.Ticks - dt0.Ticks)/d,
                              60.0*d/(dt1.Ticks - dt0.Ticks + 1)
                             );
      // When RecursiveSolution does not reach SOLVED, sud holds what the top-level elimination
      // left, since branches work on clones; that partial grid is what gets printed.
      Eval("outputdata", sud);
      if (output == Output.LIST) {
        WriteStrings(DisplayList(sud), "-");
      }
      if (output == Output.SHORT) {
        WriteStrings(DisplayShort(sud), "-");
      }
      if (output == Output.SHORTANDLONG) {
        WriteStrings(DisplayShort(sud), "-");
        Console.WriteLine();
        WriteStrings(DisplayPossible(sud), "-");
        Console.WriteLine();
        Console.WriteLine("Long format:");
        WriteStrings(DisplayLong(sud), "-");
      }
    }
    return;
  }

  /// <summary>
  /// Tests uniqueness by brute force: after one solution is found, every blank input cell is forced
  /// in turn to each digit the solution does not use there, and each such grid is solved again from
  /// the original input.
  /// </summary>
  private static void Unique(string srcfname) {
    int alternatives= 0;
    int soluties= 0;
    byte[] sud= new byte[nsud];
    if (ReadSudoku(srcfname, sud)) {
      Eval("inputdata", sud);
      DateTime dt0= DateTime.Now;
      byte[] solved= Clone(sud);
      if (RecursiveSolution(solved) == Status.SOLVED) {
        // Only cells with all 9 candidates in the input count as blank; given digits and partly
        // restricted cells are not varied.
        for (int ix= 0; ix < 81; ix++) {
          if (PossibleCountInCell(sud, ix) == 9) {
            for (int i= 0; i < 9; i++) {
              byte[] nosud= Clone(sud);
              // In the solved grid each cell has one open digit, so this selects the other eight;
              // e.g. 50 blank cells give 400 alternatives.
              if (solved[9*ix + i] == FORBIDDEN) {
                // Forbidding all nine flags and then opening flag i fixes the cell to the
                // alternative digit, as SetToValue(nosud, ix, i) would.
                SetForbidden(nosud, ix);
                nosud[9*ix + i]= POSSIBLE;
                // Any alternative that solves is a second solution, because it differs from the
                // first in this cell.
                if (RecursiveSolution(nosud) == Status.SOLVED) soluties++;
                // One dot per alternative tried, written to stdout as progress.
                Console.Write(".");
                alternatives++;
              }           
            }
          }
        }
      }
      DateTime dt1= DateTime.Now;
      Console.WriteLine();
      Double d= TimeSpan.TicksPerSecond;
      Console.Error.WriteLine("Recursive Solution in {0} seconds ({1:######.} per minute).",
                              (dt1.Ticks - dt0.Ticks)/d,
                              60.0*d/(dt1.Ticks - dt0.Ticks + 1)
                             );
      Eval("outputdata", solved);
      // The final state is checked again here; when it is not SOLVED, no uniqueness verdict is
      // printed.
      if (StatusCheck(solved) != Status.SOLVED) {
        Console.Error.WriteLine("No solution found.");
      } else {
        // Zero solving alternatives means the first solution is the only one; a single extra
        // solution is enough to print "not unique".
        Console.Error.WriteLine("Of {0} alternatives, {1} are solutions. The solution is{2}unique.",
                                alternatives,
                                soluties,
                                (soluties <= 0 ? " " : " not ")
                               );
      }
    }
    return;
  }

  /// <summary>
  /// One string per cell in row order, each the cell's symbol plus a space; this is the -sl and -el
  /// output.
  /// </summary>
  private static string[] DisplayList(byte[] sud) {
    string[] s= new string[81];
    for (int ix= 0; ix < 81; ix++) {
      s[ix]= SymbolDisplayString(sud, ix);
    }
    return s;
  }

  /// <summary>
  /// Eleven lines: nine rows of 22 characters, with ReadSudokuFromFile reading cells back at
  /// columns 0, 2, 4, 8, 10, 12, 16, 18 and 20.
  /// </summary>
  private static string[] DisplayShort(byte[] sud) {
    string[] s= new string[11];
    int ix= 0;
    for (int i= 0; i < 81; i+= 9) {
      s[ix++]= SymbolDisplayString(sud, i) +
               SymbolDisplayString(sud, i + 1) +
               SymbolDisplayString(sud, i + 2) +
               "| " +
               SymbolDisplayString(sud, i + 3) +
               SymbolDisplayString(sud, i + 4) +
               SymbolDisplayString(sud, i + 5) +
               "| " +
               SymbolDisplayString(sud, i + 6) +
               SymbolDisplayString(sud, i + 7) +
               SymbolDisplayString(sud, i + 8);
      // ix counts output lines, so it is 3 right after the third row and 7 after the sixth row
      // plus the first separator.
      if (ix == 3 || ix == 7) s[ix++]= "------|-------|------";
    }
    return s;
  }

  /// <summary>
  /// 27 lines, three per grid row: a header, ruler or blank line, then a top line with digits 1 to
  /// 5 of each cell plus the row number, then a bottom line with digits 6 to 9. This layout prints
  /// the FORBIDDEN digits, so a blank slot is a candidate still open; each cell is six characters
  /// wide and the two "| " gaps put cells at columns 0, 6, 12, 20, 26, 32, 40, 46 and 52, the
  /// offsets ReadSudokuFromFile uses.
  /// </summary>
  private static string[] DisplayLong(byte[] sud) {
    string[] s= new string[NLINES9BLK];
    int ix= 0;
    for (int i= 0; i < 81; i+= 9) {
      if (i == 0) {
        s[ix++]= "  1     2     3       4     5     6       7     8     9";
      } else if (i == 27 || i == 54) {
        s[ix++]= "----- ----- -----   ----- ----- -----   ----- ----- -----";
      } else {
        s[ix++]= "";
      }
      s[ix++]= TopDisplayString(sud, i) +
               TopDisplayString(sud, i + 1) +
               TopDisplayString(sud, i + 2) +
               "| " +
               TopDisplayString(sud, i + 3) +
               TopDisplayString(sud, i + 4) +
               TopDisplayString(sud, i + 5) +
               "| " +
               TopDisplayString(sud, i + 6) +
               TopDisplayString(sud, i + 7) +
               TopDisplayString(sud, i + 8) +
               (i / 9 + 1);
      s[ix++]= BotDisplayString(sud, i) +
               BotDisplayString(sud, i + 1) +
               BotDisplayString(sud, i + 2) +
               "| " +
               BotDisplayString(sud, i + 3) +
               BotDisplayString(sud, i + 4) +
               BotDisplayString(sud, i + 5) +
               "| " +
               BotDisplayString(sud, i + 6) +
               BotDisplayString(sud, i + 7) +
               BotDisplayString(sud, i + 8);
    }
    return s;
  }

  /// <summary>
  /// Same 27-line grid as DisplayLong but inverted: a digit is printed where it is still POSSIBLE,
  /// so it shows the remaining candidates rather than the eliminated ones.
  /// </summary>
  private static string[] DisplayPossible(byte[] sud) {
    string[] s= new string[NLINES9BLK];
    int ix= 0;
    for (int i= 0; i < 81; i+= 9) {
      if (i == 0) {
        s[ix++]= "  1     2     3       4     5     6       7     8     9";
      } else if (i == 27 || i == 54) {
        s[ix++]= "----- ----- -----   --- possible  ---   ----- ----- -----";
      } else {
        s[ix++]= "";
      }
      s[ix++]= TopPossibleString(sud, i) +
               TopPossibleString(sud, i + 1) +
               TopPossibleString(sud, i + 2) +
               "| " +
               TopPossibleString(sud, i + 3) +
               TopPossibleString(sud, i + 4) +
               TopPossibleString(sud, i + 5) +
               "| " +
               TopPossibleString(sud, i + 6) +
               TopPossibleString(sud, i + 7) +
               TopPossibleString(sud, i + 8) +
               (i / 9 + 1);
      s[ix++]= BotPossibleString(sud, i) +
               BotPossibleString(sud, i + 1) +
               BotPossibleString(sud, i + 2) +
               "| " +
               BotPossibleString(sud, i + 3) +
               BotPossibleString(sud, i + 4) +
               BotPossibleString(sud, i + 5) +
               "| " +
               BotPossibleString(sud, i + 6) +
               BotPossibleString(sud, i + 7) +
               BotPossibleString(sud, i + 8);
    }
    return s;
  }

  /// <summary>
  /// Six characters: five slots for digits 1 to 5, each the digit if FORBIDDEN and a space if open,
  /// then a space; e.g. a cell with only 3 open gives "12 45 ".
  /// </summary>
  private static string TopDisplayString(byte[] sud, int ix) {
    string s= "";
    for (int i= 0; i < 5; i++) {
        if (sud[9*ix + i] == FORBIDDEN) {
          s+= (i + 1);
        } else {
          s+= " ";
        }
    }
    s+= " ";
    return s;
  }

  /// <summary>
  /// Four slots for digits 6 to 9 plus ": ", also six characters, so the top and bottom halves of a
  /// cell line up.
  /// </summary>
  private static string BotDisplayString(byte[] sud, int ix) {
    string s= "";
    for (int i= 5; i < 9; i++) {
        if (sud[9*ix + i] == FORBIDDEN) {
          s+= (i + 1);
        } else {
          s+= " ";
        }
    }
    s+= ":";
    s+= " ";
    return s;
  }

  /// <summary>
  /// Two characters: the single open digit, "?" when more than one is open, ":" when none is, then
  /// a space; e.g. a cell open for 7 only gives "7 ", one open for 2 and 8 gives "? ".
  /// </summary>
  private static string SymbolDisplayString(byte[] sud, int ix) {
    string s= "";
    for (int i= 0; i < 9; i++) {
        if (sud[9*ix + i] == POSSIBLE) {
          s+= (i + 1);
        }
    }
    if (s.Length > 1) {
      s= "?";
    } else if (s.Length < 1) {
      s= ":";
    }
    s+= " ";
    return s;
  }

  /// <summary>
  /// Mirror of TopDisplayString: the digit where it is POSSIBLE, a space where it is forbidden.
  /// </summary>
  private static string TopPossibleString(byte[] sud, int ix) {
    string s= "";
    for (int i= 0; i < 5; i++) {
      if (sud[9*ix + i] == POSSIBLE) {
        s+= i + 1;
      } else {
        s+= " ";
      }
    }
    s+= " ";
    return s;
  }

  private static string BotPossibleString(byte[] sud, int ix) {
    string s= "";
    for (int i= 5; i < 9; i++) {
      if (sud[9*ix + i] == POSSIBLE) {
      s+= i + 1;
      } else {
        s+= " ";
      }
    }
    s+= ":";
    s+= " ";
    return s;
  }

  private static void SetAllForbidden(byte[] sud) {
    for (int ix= 0; ix < nsud; ix++) {
      sud[ix]= FORBIDDEN;
    }
  }
  /// <summary>
  /// ix is a cell index from 0 to 80, not a flag index; the cell's nine flags start at 9*ix.
  /// </summary>
  private static void SetForbidden(byte[] sud, int ix) {
    for (int i= 0; i < 9; i++) {
      sud[9*ix + i]= FORBIDDEN;
    }
  }

  private static void SetAllPossible(byte[] sud) {
    for (int ix= 0; ix < nsud; ix++) {
      sud[ix]= POSSIBLE;
    }
  }
  private static void SetPossible(byte[] sud, int ix) {
    for (int i= 0; i < 9; i++) {
      sud[9*ix + i]= POSSIBLE;
    }
  }
  /// <summary>
  /// value is 0-based, so value 4 leaves only the symbol 5 open.
  /// </summary>
  private static void SetToValue(byte[] sud, int ix, int value) {
    SetForbidden(sud, ix);
    sud[9*ix + value]= POSSIBLE;
  }

  /// <summary>
  /// Accepts one symbol or a nine-character long-format slice. A single "1" to "9" fixes the cell
  /// and any other single character opens all nine candidates. In a nine-character string, position
  /// i holding the digit i+1 marks that digit FORBIDDEN and anything else marks it POSSIBLE, so "12
  /// 45    " leaves 3, 6, 7, 8 and 9 open and a digit in the wrong slot counts as open. Strings of
  /// other lengths leave the cell unchanged.
  /// </summary>
  private static void SetToValue(byte[] sud, int ix, string s) {
    string[] symbol= { "1", "2", "3", "4", "5", "6", "7", "8", "9" };
    if (s.Length == 1) {
      int i= 0;
      for ( ; i < 9; i++) {
        if (s.Equals(symbol[i])) break;
      }
      if (i < 9) {
        SetToValue(sud, ix, i);
      } else {
        SetPossible(sud, ix);
      }
    }
    if (s.Length == 9) {
      for (int i= 0; i < 9; i++) {
          sud[9*ix + i]= (s.Substring(i, 1).Equals(symbol[i]) ? FORBIDDEN : POSSIBLE);
      }
    }
  }

  private static int CountMultiples(byte[] sud) {
    int n= 0;
    for (int ix= 0; ix < 81; ix++) {
      if (PossibleCountInCell(sud, ix) > 1) n++;
    }
    return n;
  }

  /// <summary>
  /// With 0 this finds emptied cells for StatusCheck, with 1 the fixed cells, and RecursiveSolution
  /// uses it to find the smallest candidate count present.
  /// </summary>
  private static int CountEqualToPossible(byte[] sud, int possibilities) {
    int n= 0;
    for (int ix= 0; ix < 81; ix++) {
      if (PossibleCountInCell(sud, ix) == possibilities) n++;
    }
    return n;
  }

  /// <summary>
  /// Depth-first search that returns with sud solved in place, or with sud as elimination left it
  /// and the last status seen.
  /// </summary>
  private static Status RecursiveSolution(byte[] sud)  {
    Status status= Elimination(sud);
    // Only DEADEND and VALID grids go on to branching; SOLVED, OVERDEFINED and CONFLICTUOUS return
    // at once.
    if (status == Status.DEADEND || status == Status.VALID) {
      // Taking the smallest count first keeps the fan-out low: a cell with two candidates makes
      // two branches.
      for (int possibilities= 2; possibilities <= 9; possibilities++) {
        if (CountEqualToPossible(sud, possibilities) > 0) {
          byte[] nosud;
          // Branch rules out the instance-th open digit rather than fixing it, so with k
          // candidates each branch keeps k-1. A solution's digit survives in every branch but the
          // one that removes it, so together the branches lose no solution.
          for (int instance= 1 ; instance <= possibilities; instance++) {
            nosud= Clone(sud);
            bool succeeded= Branch(nosud, possibilities, instance);
            if (verbose) Console.Error.WriteLine("Branch({0},{1}) {2}",
                                      possibilities, instance, (succeeded ? "succeeded" : "failed!")
                                      );
            status= RecursiveSolution(nosud);
            if (status == Status.SOLVED) {
              // A failed branch leaves sud untouched because it worked on a clone; only a solved
              // clone is copied back.
              Copy(nosud, sud);
              return status;
            }
          }
          // Only the smallest candidate count is branched on; if none of its branches solves, the
          // method returns the last branch's status without trying larger counts.
          break;
        }
      }
    }
    return status;
  }

  /// <summary>
  /// Repeats passes until one changes nothing. Each pass takes a snapshot, and every cell that has
  /// one candidate in the snapshot removes that digit from each member of its active groups that
  /// still has more than one candidate in sud.
  /// </summary>
  private static Status Elimination(byte[] sud) {
    int change;
    int allchanges= 0;
    do {
      byte[] snapshot= Clone(sud);
      for (int ix= 0; ix < 81; ix++) {
        // Singles come from the snapshot, so cells that become single during a pass act only in
        // the next pass.
        if (PossibleCountInCell(snapshot, ix) == 1) {
          for (int i= 0; i < nlines; i++) {
            if (InRowColBlk(lines[i], ix)) {
              for (int j= 0; j < lines[i].Length; j++) { 
                // Testing sud rather than the snapshot skips a cell that already fell to one
                // candidate this pass, so elimination itself never empties a cell; the source cell
                // has one candidate and is skipped too.
                if (PossibleCountInCell(sud, lines[i][j]) > 1) {    
                  // E.g. cell 0 fixed to 5 and cell 1 open for 1, 5 and 7 in the same row: this
                  // forbids 5 in cell 1, leaving 1 and 7.
                  Forbidden(snapshot,ix, sud, lines[i][j]);  
                } 
              }
            }
          }
        }
      }   
      // change counts flags that differ from the snapshot, which are the flags turned FORBIDDEN in
      // this pass.
      change= 0;
      for (int ix= 0; ix < nsud; ix++) {
        if (snapshot[ix] != sud[ix]) {
          change++;
        }
      }
      if (change > 0) {
        allchanges+= change;
        if (verbose) Console.Error.WriteLine("change={0}", change);
      }  
    } while (change > 0);
    elimination++;
    // A call that removed nothing returns DEADEND without a status check, so a grid with nothing
    // left to remove, even a fully solved one, reports DEADEND here.
    return (allchanges > 0 ? StatusCheck(sud) : Status.DEADEND);
  }

  /// <summary>
  /// Scans cells in index order and acts on the first with exactly possibilities candidates; j
  /// counts open digits seen and the instance-th is set FORBIDDEN, e.g. open digits 2, 6 and 9 with
  /// instance 2 leave 2 and 9. Returns false when no cell has that count, leaving sud unchanged.
  /// </summary>
  private static bool Branch(byte[] sud, int possibilities, int instance) {
    for(int ix= 0; ix < 81; ix++) {
      if (PossibleCountInCell(sud, ix) == possibilities) {
        int i, j= 0;
        for (i= 0; i < 9; i++) {
          if (sud[9*ix + i] == POSSIBLE) j++;
          if (j == instance) {
            sud[9*ix + i]= FORBIDDEN;
            branch[possibilities]++;
            return true;
          }
        }
      }
    }
    return false;
  }

  private static int PossibleCountInCell(byte[] sud, int ix) {
    int possible= 0;
    for (int i= 0; i < 9; i++){        
      if (sud[9*ix + i] == POSSIBLE) possible++;
    }
    return possible;
  }

  /// <summary>
  /// Linear membership test of a cell index in one group of lines.
  /// </summary>
  private static bool InRowColBlk(int[] rowcolblk, int ix) {
    for(int i= 0; i < rowcolblk.Length; i++) {
      if (rowcolblk[i] == ix) return true;
    }
    return false;
  }

  /// <summary>
  /// Clears in the target cell every digit open in the source cell; Elimination only passes
  /// single-candidate sources, so one digit is removed.
  /// </summary>
  private static void Forbidden(byte[] fromsud, int from, byte[] tosud, int to) {
    for(int i= 0; i < 9; i++) {
      if (fromsud[9*from + i] == POSSIBLE) tosud[9*to + i]= FORBIDDEN;
    }
  }

  /// <summary>
  /// Writes one summary line to stderr; the counts are of cells, so unique plus multiples plus
  /// emptied cells make 81, and doubles are part of multiples.
  /// </summary>
  private static void Eval(string message, byte[] sud) {
    int unique	= CountEqualToPossible(sud, 1);
    int doubles	= CountEqualToPossible(sud, 2);
    int multiples= CountMultiples(sud);
    Console.Error.WriteLine("{0} {1} unique value{2}, {3} double{4}, {5} multiple{6}. {7}.",
                      message, unique, S(unique), doubles, S(doubles),
                      multiples, S(multiples),
                      StatusString(StatusCheck(sud))
                     );
    return;
  }

  /// <summary>
  /// Any cell with no candidate gives OVERDEFINED. Any digit that has no open place in some active
  /// line gives CONFLICTUOUS. 81 cells with one candidate each gives SOLVED.
  /// </summary>
  private static Status StatusCheck(byte[] sud) {
    // Emptied cells are checked first, so OVERDEFINED wins over CONFLICTUOUS.
    if (CountEqualToPossible(sud, 0) > 0) return Status.OVERDEFINED;
    for (int i= 0; i < nlines; i++) {
      for (int j= 0; j < 9; j++) {
        int ix= 0;
        for ( ; ix < lines[i].Length; ix++) {
          if (sud[9 * lines[i][ix] + j] == POSSIBLE) break;
        }
        if (ix == lines[i].Length) {
          return Status.CONFLICTUOUS;
        }
      }
    }
    // With every active group covering all nine digits and every cell holding one, each 9-cell
    // group holds each digit exactly once, so no separate duplicate test is needed.
    if (CountEqualToPossible(sud, 1) == 81) return Status.SOLVED;
    return Status.VALID; 
  }

  private static string StatusString(Status status) {
    string s= null;
    switch(status) {
      case Status.CONFLICTUOUS:	s= "conflictuous"; break;
      case Status.DEADEND:	s= "no_solution";  break;
      case Status.OVERDEFINED:	s= "overdefined";  break;
      case Status.SOLVED:	s= "solved";       break;
      case Status.VALID:	s= "valid";        break;
    }
    return s;
  }

  /// <summary>
  /// The clone is always nsud long, and Copy reads nsud bytes from its source.
  /// </summary>
  private static byte[] Clone(byte[] sud) {
    byte[] d= new byte[nsud];
    Copy(sud, d);
    return d;
  }

  private static void Copy(byte[] from, byte[] to) {
    for (int ix= 0; ix < nsud; ix++) {
        to[ix]= from[ix];
    }
  }

  /// <summary>
  /// Returns 0 both for an empty file and for one that cannot be opened; only the latter sets
  /// exitvalue to 3.
  /// </summary>
  private static int LineCount(string fname) {
    int c= 0;
    StreamReader sr= null;
    try {
      sr= new StreamReader(fname);
      if (sr != null){
        String line= null;
        while ((line= sr.ReadLine()) != null) {
          c++;
        }
        sr.Close();
      }
    }
    catch (Exception) {
      exitvalue= 3;
      return 0;
    }
    return c;
  }

  /// <summary>
  /// linenr counts from 1; the result is 0 when the file has fewer lines or cannot be read.
  /// </summary>
  private static int Linelength(string fname, int linenr) {
    StreamReader sr= null;
    try {
      sr= new StreamReader(fname);
      if (sr != null){
        String s= null;
        for (int i= 0; i < linenr; i++) {
          s= sr.ReadLine();
        }
        sr.Close();
        if (s != null) return s.Length;
      }
    }
    catch (Exception) {
      exitvalue= 3;
      return 0;
    }
    return 0;
  }

  /// <summary>
  /// Refuses to overwrite a file that has at least one line, reporting it on stderr without
  /// changing exitvalue; an absent or empty file is written.
  /// </summary>
  private static void WriteStrings(string[] s, string fname) {
    if (fname.Equals("-")) {
      for(int ix= 0; ix < s.Length; ix++) {
        Console.WriteLine(s[ix]);
      }
    } else if (File.Exists(fname) && LineCount(fname) > 0) {
      Console.Error.WriteLine("\"{0}\" exists.", fname);
    } else {
      StreamWriter sw= null;
      try {
      sw= new StreamWriter(fname);
        if (sw != null){
          for(int ix= 0; ix < s.Length; ix++) {
            sw.WriteLine(s[ix]);
          }
          sw.Close();
        }
      }
      catch (Exception) {
        Console.Error.WriteLine("Writing to \"{0}\" failed.", fname);
        exitvalue= 3;
      }
    }
  }

  /// <summary>
  /// "-" reads nine lines from stdin, prompting again for any line not exactly 9 characters long;
  /// end of input fails with exitvalue 3. Each character goes through SetToValue, so digits fix a
  /// cell and anything else leaves it fully open.
  /// </summary>
  private static bool ReadSudoku(string fname, byte[] sud) {
    if (String.Compare(fname, "-") == 0) {
      int n= 0;
      string line;
      Console.WriteLine("Enter data as 9 lines with 9 characters 1..9, other characters for empty cells.");
      for (int ix= 0; ix < 9; ix++) {
        while (true) {
          line= Console.ReadLine();
          if (line == null) {
            Console.Error.WriteLine("Reading \"{0}\" failed.", fname);
            exitvalue= 3;
            return false;
          }
          if (line.Length == 9) { 
            break;
          }
          Console.WriteLine("Enter 9 characters. Try again:");
        }
        for (int i= 0; i < 9; i++) {
          SetToValue(sud, n++, line.Substring(i, 1));
        }
      }
      return true;
    }    
    return ReadSudokuFromFile(fname, sud);
  }

  private static bool ReadSudokuFromFile(string fname, byte[] sud) {
    bool success= false;
    StreamReader sr= null;
    string line, line2;
    int n= 0;
    int linecount= LineCount(fname);
    int linelength2= Linelength(fname, 2);
    try {
      // Long format needs 27 lines and a second line of at least 57 characters, the width up to
      // the end of the ninth cell's digits.
      if (linecount >= NLINES9BLK && linelength2 >= 57) {
        Console.Error.WriteLine("Long format found in \"{0}\".", fname);
        int[] start= { 0, 6, 12, 20, 26, 32, 40, 46, 52 };
        sr= new StreamReader(fname);
        if (sr != null){
          // Each grid row takes three lines: the header, ruler or blank line is read and dropped,
          // then the top and bottom halves; 5 top plus 4 bottom characters make the nine-character
          // string SetToValue expects.
          for (int ix= 0;ix < 9;ix++) {
            sr.ReadLine();
            line= sr.ReadLine();
            if (line.Length < 57) {
              sr.Close();
              Console.Error.WriteLine("Line shorted than 57 chars found in \"{0}\" failed.",
                                       fname);
              return false;
            }
            line2= sr.ReadLine();
            if (line2.Length < 57) {
              sr.Close();
              Console.Error.WriteLine("Line shorted than 57 chars found in \"{0}\" failed.",
                                       fname);
              return false;
            }
            for (int i= 0;i < 9;i++) {
              SetToValue(sud, n++, line.Substring(start[i], 5) +
                                   line2.Substring(start[i], 4));
            }
          }
          sr.Close();
          success= true;
        }
      } else if (linecount >= 11 && linelength2 >= 21) {
        Console.Error.WriteLine("Short format found in \"{0}\".", fname);
        int[] start= { 0, 2, 4, 8, 10, 12, 16, 18, 20 };
        sr= new StreamReader(fname);
        if (sr != null){
          for (int ix= 0;ix < 11;ix++) {
            line= sr.ReadLine();
            if (ix == 3 || ix == 7) {
              continue;
            }
            if (line.Length < 21) {
              sr.Close();
              Console.Error.WriteLine("Line shorted than 21 chars found in \"{0}\" failed.",
                                       fname);
              return false;
            }
            for (int i= 0; i < 9; i++) {
              SetToValue(sud, n++, line.Substring(start[i], 1));
            }
          }
          sr.Close();
          success= true;
        }
      } else if (linecount == 9 && linelength2 == 9) {
        Console.Error.WriteLine("Block format found in \"{0}\".", fname);
        sr= new StreamReader(fname);
        if (sr != null){
          for (int ix= 0;ix < 9;ix++) {
            line= sr.ReadLine();
            for (int i= 0;i < 9;i++) {
              SetToValue(sud, n++, line.Substring(i, 1));
            }
          }
          sr.Close();
          success= true;
        }
      }
    }
    catch (Exception) {
      if (sr != null) sr.Close();
      Console.Error.WriteLine("Reading \"{0}\" failed.", fname);
      exitvalue= 3;
      return false;
    }
    if (!success) {
      Console.Error.WriteLine("\"{0}\" linecount= {1} linelength(2)= {2}", fname, linecount, linelength2);
      Console.Error.WriteLine("does not contain a short or long format Sudoku or Block of digits.");
    }
    return success;
  }

  /// <summary>
  /// Prints only after at least one Elimination; each branch line gives how many branches were
  /// taken on cells with that many candidates.
  /// </summary>
  private static void Statist() {
    if (elimination > 0) {
      Console.Error.WriteLine();
      Console.Error.WriteLine("Statistics:");
      Console.Error.WriteLine("{0} simple elimination{1}.", elimination, S(elimination));
      for (int ix= 0; ix < branch.Length; ix++) {
        if (branch[ix] > 0) {
          Console.Error.WriteLine("{0} {1}-branche{2}.", branch[ix], ix, S(branch[ix]));
        }
      }
    }
  }

  /// <summary>
  /// Plural suffix: empty only for exactly 1, so 0 also gets "s".
  /// </summary>
  private static string S(int n) {
    string s= "s";
    if (n == 1) s= "";
    return s;
  }
 }
}
