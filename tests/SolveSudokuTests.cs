/*
 * Runs the sudoku program end to end by starting sudoku.dll under dotnet for each call, optionally
 * feeding it stdin, and collecting its exit code, stdout and stderr. Puzzle files go into a
 * temporary folder that each test instance creates and that Dispose deletes. Helpers split output
 * into lines, pull the solved grid's first 81 digits out of the short format, and check that every
 * digit 1..9 appears in each row, column, block and, optionally, four extra blocks. The tests
 * cover usage, templates, layout detection, solving, uniqueness, extra-block solving and stdin
 * retries.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace priralor.com.Tests {
  /// <summary>
  /// Runs sudoku.dll as its users do, one process per call, since Main keeps static state, on
  /// puzzle files in a temporary folder.
  /// </summary>
  public class SolveSudokuTests : IDisposable {
    /// <summary>
    /// Block layout: nine lines of nine digits, where 0 marks a blank cell that -c shows as "?".
    /// </summary>
    private const string classic= "530070000\n600195000\n098000060\n800060003\n400803001\n" +
                                  "700020006\n060000280\n000419005\n000080079\n";
    /// <summary>
    /// The solved grid read row by row, in the form that Digits returns.
    /// </summary>
    private const string classicSolution= "534678912672195348198342567859761423426853791" +
                                          "713924856961537284287419635345286179";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string dir= Directory.CreateTempSubdirectory("sudoku").FullName;

    public void Dispose() {
      Directory.Delete(dir, true);
    }

    private static (int exit, string stdout, string stderr) Run(string stdin, params string[] args) {
      ProcessStartInfo psi= new ProcessStartInfo("dotnet") {
        RedirectStandardInput= true, RedirectStandardOutput= true, RedirectStandardError= true
      };
      // ArgumentList passes each item as one argument, so a temporary path with spaces stays
      // whole.
      psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sudoku.dll"));
      foreach (string a in args) psi.ArgumentList.Add(a);
      using Process p= Process.Start(psi);
      // Both reads start before stdin is written, so a child that fills an output pipe cannot
      // stall while the test writes or waits.
      var stdout= p.StandardOutput.ReadToEndAsync();
      var stderr= p.StandardError.ReadToEndAsync();
      if (stdin != null) p.StandardInput.Write(stdin);
      // Closing stdin gives the child end of file; with null stdin, a read of "-" ends at once.
      p.StandardInput.Close();
      // 120000 ms is two minutes; a hung child fails the test instead of blocking the run.
      Assert.True(p.WaitForExit(120000), "sudoku did not end");
      return (p.ExitCode, stdout.Result, stderr.Result);
    }

    private string Write(string name, string text) {
      string fname= Path.Combine(dir, name);
      File.WriteAllText(fname, text);
      return fname;
    }

    private static string[] Lines(string stdout) {
      // Trailing newlines are trimmed first so the split yields no empty last line, e.g. "a\nb\n"
      // gives ["a", "b"].
      return stdout.TrimEnd('\n').Split('\n');
    }

    /// <summary>
    /// The first 81 digits in lines with a "|": the short format, which each solving option shows
    /// first.
    /// </summary>
    private static string Digits(string stdout) {
      string s= "";
      foreach (string line in Lines(stdout)) {
        // Nine short-format grid lines of nine digits each give exactly 81, so later text is
        // ignored.
        if (s.Length >= 81) break;
        // Lines without "|", such as headers, add no digits.
        if (!line.Contains('|')) continue;
        foreach (char c in line) {
          if (char.IsDigit(c)) s+= c;
        }
      }
      return s;
    }

    /// <summary>
    /// Whether 1..9 stand in each of the first nunits of: rows, columns, blocks, and the four extra
    /// blocks at rows and columns 2..4 and 6..8.
    /// </summary>
    private static bool HoldsOneToNine(string grid, int nunits) {
      // Units 0..8 are rows, 9..17 columns, 18..26 blocks and 27..30 extra blocks.
      for (int unit= 0; unit < nunits; unit++) {
        string seen= "";
        for (int k= 0; k < 9; k++) {
          // These defaults serve columns: cell k of unit 12 is row k, column 3.
          int row= k, col= unit - 9;
          if (unit < 9) {
            row= unit;
            col= k;
          } else if (unit >= 18) {
            int b= unit - 18;
            // For b 9..12 the start is 1 or 5, zero-based, i.e. rows 2..4 or 6..8 one-based; b =
            // 12 starts at row 5, column 5, and ordinary block b = 4 starts at row 3, column 3.
            row= (b < 9 ? b / 3 * 3 : 1 + (b - 9) / 2 * 4) + k / 3;
            col= (b < 9 ? b % 3 * 3 : 1 + (b - 9) % 2 * 4) + k % 3;
          }
          // Cells are stored row-major, nine per row.
          seen+= grid[9 * row + col];
        }
        // Nine cells holding all nine digits means each digit occurs once.
        for (char d= '1'; d <= '9'; d++) {
          if (!seen.Contains(d)) return false;
        }
      }
      return true;
    }

    [Fact]
    public void UsageAndIllegalOption() {
      // With no arguments the program prints usage and exits with 1.
      var r= Run(null);
      Assert.Equal(1, r.exit);
      Assert.StartsWith("USAGE: sudoku -<OPTION> <filename>", r.stdout);
      Assert.Contains("Illegal option \"-x\".", Run(null, "-x", "a.txt").stdout);
    }

    [Fact]
    public void TemplatesGoToStdoutOrToANewFile() {
      string shortTemplate= Run(null, "-ts", "-").stdout;
      string[] lines= Lines(shortTemplate);
      // Nine grid rows plus the two separator lines, one of which is lines[3].
      Assert.Equal(11, lines.Length);
      Assert.Equal(": : : | : : : | : : : ", lines[0]);
      Assert.Equal("------|-------|------", lines[3]);
      Assert.Equal(27, Lines(Run(null, "-tl", "-").stdout).Length);

      string fname= Path.Combine(dir, "new.txt");
      Assert.Equal(0, Run(null, "-ts", fname).exit);
      Assert.Equal(shortTemplate, File.ReadAllText(fname));

      // An existing target is refused and its text stays unchanged.
      string taken= Write("taken.txt", classic);
      Assert.Contains("\"" + taken + "\" exists.", Run(null, "-ts", taken).stderr);
      Assert.Equal(classic, File.ReadAllText(taken));
    }

    [Fact]
    public void CheckReadsEachLayout() {
      string block= Write("block.txt", classic);
      var r= Run(null, "-c", block);
      Assert.Contains("Block format found", r.stderr);
      Assert.StartsWith("5 3 ? | ? 7 ? | ? ? ? \n", r.stdout);
      Assert.Contains("--- possible  ---", r.stdout);

      // The solved short output of -sq is saved and read back as a short-layout file.
      string shortLayout= Write("short.txt", Run(null, "-sq", block).stdout);
      r= Run(null, "-c", shortLayout);
      Assert.Contains("Short format found", r.stderr);
      Assert.StartsWith(File.ReadAllText(shortLayout), r.stdout);

      // Forbids all digits but 5 in the first cell of a long template.
      string[] template= Lines(Run(null, "-tl", "-").stdout);
      template[1]= "1234 " + template[1].Substring(5);
      template[2]= "6789" + template[2].Substring(4);
      r= Run(null, "-c", Write("long.txt", string.Join("\n", template) + "\n"));
      Assert.Contains("Long format found", r.stderr);
      Assert.StartsWith("5 ? ? | ? ? ? | ? ? ? \n", r.stdout);

      r= Run(null, "-c", Write("note.txt", "no Sudoku\n"));
      Assert.Contains("does not contain a short or long format Sudoku", r.stderr);
      // An absent file ends with exit code 3.
      Assert.Equal(3, Run(null, "-c", Path.Combine(dir, "missing.txt")).exit);
    }

    [Fact]
    public void SolvingOptionsShowTheSolution() {
      string block= Write("classic.txt", classic);
      string shortForm= Run(null, "-sq", block).stdout;
      Assert.Equal(classicSolution, Digits(shortForm));
      // Apart from spaces and newlines, the long solved layout holds only the 81 solution digits.
      Assert.Equal(classicSolution, Run(null, "-sl", block).stdout.Replace(" ", "").Replace("\n", ""));
      var r= Run(null, "-s", block);
      // The -s output begins with the full -sq output, then adds the possible table and the long
      // layout.
      Assert.StartsWith(shortForm, r.stdout);
      Assert.Contains("--- possible  ---", r.stdout);
      Assert.Contains("\nLong format:\n", r.stdout);

      string hard= Write("hard.txt", "800000000\n003600000\n070090200\n050007000\n000045700\n" +
                                     "000100030\n001000068\n008500010\n090000400\n");
      r= Run(null, "-sv", hard);
      Assert.Equal("812753649943682175675491283154237896369845721" +
                   "287169534521974368438526917796318452", Digits(r.stdout));
      Assert.Contains("Branch(", r.stderr);
    }

    [Fact]
    public void UniqueTellsOneSolutionFromTwo() {
      // Blanks three cells of the classic solution, then a rectangle of 6 and 7 in rows 1 and 4.
      string one= Write("one.txt", "034678912\n602195348\n190342567\n859761423\n426853791\n" +
                                   "713924856\n961537284\n287419635\n345286179\n");
      // This grid is the classic solution with three cells blanked.
      Assert.Contains("The solution is unique.", Run(null, "-su", one).stderr);
      string two= Write("two.txt", "534008912\n672195348\n198342567\n859001423\n426853791\n" +
                                   "713924856\n961537284\n287419635\n345286179\n");
      Assert.Contains("The solution is not unique.", Run(null, "-su", two).stderr);
      // Substring(10) drops the first line and its newline; the new first row holds two 5s.
      string none= Write("none.txt", "553070000\n" + classic.Substring(10));
      var r= Run(null, "-su", none);
      Assert.Contains("No solution found.", r.stderr);
      // When no solution is found, neither uniqueness message is printed.
      Assert.DoesNotContain("unique.", r.stderr);
    }

    [Fact]
    public void ExtraBlocksConstrainTheSolution() {
      string empty= Write("empty.txt", "000000000\n000000000\n000000000\n000000000\n000000000\n" +
                                       "000000000\n000000000\n000000000\n000000000\n");
      // An empty grid solved with extra blocks must satisfy all 31 units.
      string solution= Digits(Run(null, "-eq", empty).stdout);
      Assert.True(HoldsOneToNine(solution, 31));
      Assert.Equal(solution, Run(null, "-el", empty).stdout.Replace(" ", "").Replace("\n", ""));
      Assert.Equal(solution, Digits(Run(null, "-e", empty).stdout));
      var r= Run(null, "-ev", empty);
      Assert.Equal(solution, Digits(r.stdout));
      Assert.Contains("Branch(", r.stderr);
      // The plain solution of the same empty grid satisfies the 27 standard units but fails an
      // extra block.
      string nine= Digits(Run(null, "-sq", empty).stdout);
      Assert.True(HoldsOneToNine(nine, 27));
      Assert.False(HoldsOneToNine(nine, 31));
    }

    [Fact]
    public void StdinAsksAgainForAWrongLineLength() {
      // The five-character first line is rejected; the program asks again and then reads the nine
      // classic lines.
      var r= Run("12345\n" + classic, "-sq", "-");
      Assert.Contains("Enter 9 characters. Try again:", r.stdout);
      Assert.Equal(classicSolution, Digits(r.stdout));
      // Input stops after the first line, so reading fails and the program exits with 3.
      r= Run(classic.Substring(0, 10), "-sq", "-");
      Assert.Equal(3, r.exit);
      Assert.Contains("Reading \"-\" failed.", r.stderr);
    }
  }
}
