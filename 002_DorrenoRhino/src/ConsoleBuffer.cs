/*
 * Returns up to count trailing lines of Rhino's command history text, split on newline characters;
 * null or empty history gives an empty array, and a trailing newline counts as one empty last
 * line.
 */
namespace Dorreno.Rhino
{
    using global::Rhino;

    public static class ConsoleBuffer
    {
        public static string[] GetLastLines(int count)
        {
            string text = RhinoApp.CommandHistoryWindowText;
            if (string.IsNullOrEmpty(text))
                return new string[0];
            string[] allLines = text.Split('\n');
            // With 5 lines and count 3, the copy starts at index 2 and takes 3 lines; with count
            // 10, it takes all 5 from index 0.
            int start = System.Math.Max(0, allLines.Length - count);
            int linesToTake = System.Math.Min(count, allLines.Length);
            string[] result = new string[linesToTake];
            System.Array.Copy(allLines, start, result, 0, linesToTake);
            return result;
        }
    }
}
