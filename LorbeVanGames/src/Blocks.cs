/*
 * Runs gravity, locking, line clearing and scoring on a 20-row by 10-column board for one falling
 * piece at a time. Spawn makes the queued Next kind current and draws a new Next from Take. Move,
 * Rotate and Ghost test each candidate position with Fits, which uses the shape cells from Cells.
 * Lock writes the piece into Board, clears full rows, adds points and spawns again. Step and Drop
 * both end in Lock once the piece can no longer fall.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Board state and rules for the falling-blocks game, with pieces drawn from a shuffled bag of seven.
internal class Blocks
{
    /// <summary>
    /// Each string is a 4 by 4 grid read row by row, with '1' marking a filled cell, one string per
    /// kind 0 to 6.
    /// </summary>
    private static string[] shapes = new string[] { "0000111100000000", "0110011000000000", "0100111000000000", "0110110000000000", "1100011000000000", "1000111000000000", "0010111000000000" };
    /// <summary>
    /// Indexed [row, column]. A value of 0 is empty, and a locked cell holds its kind plus 1 so it
    /// can pick a colour.
    /// </summary>
    public int[,] Board = new int[20, 10];
    public int Kind, X, Y, Rotation, Next, Score, Lines;
    public bool Over;
    private Random random = new Random();
    private List<int> bag = new List<int>();
    public Blocks() { Next = Take(); Spawn(); }
    /// <summary>
    /// An empty bag is refilled with 0 to 6 and given a Fisher–Yates shuffle, so each run of seven
    /// draws yields every kind once.
    /// </summary>
    private int Take() { if (bag.Count == 0) { for (int i = 0; i < 7; i++) bag.Add(i); for (int i = 6; i > 0; i--) { int j = random.Next(i + 1); int t = bag[i]; bag[i] = bag[j]; bag[j] = t; } } int k = bag[0]; bag.RemoveAt(0); return k; }
    public static List<Point> Cells(int kind, int rotation)
    {
        List<Point> result = new List<Point>();
        for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) if (shapes[kind][y * 4 + x] == '1')
                {
                    // Each quarter turn maps (x, y) to (size-1-y, x) inside a 3-wide box, or a
                    // 4-wide box for kind 0. For example, kind 0 cell (0,1) turned once becomes
                    // (2,0). Kind 1 is never turned.
                    int cX = x, cY = y, size = kind == 0 ? 4 : 3; if (kind != 1) for (int i = 0; i < rotation; i++) { int t = cX; cX = size - 1 - cY; cY = t; }
                    result.Add(new Point(cX, cY));
                }
        return result;
    }
    /// <summary>
    /// Negative rows are accepted so a piece may hang above the board, but the side walls and the
    /// floor are not.
    /// </summary>
    public bool Fits(int x, int y, int rotation) { foreach (Point p in Cells(Kind, rotation)) { int bx = x + p.X, by = y + p.Y; if (bx < 0 || bx >= 10 || by >= 20 || (by >= 0 && Board[by, bx] != 0)) return false; } return true; }
    private void Spawn() { Kind = Next; Next = Take(); X = 3; Y = 0; Rotation = 0; if (!Fits(X, Y, Rotation)) Over = true; }
    public bool Move(int dx, int dy) { if (Over || !Fits(X + dx, Y + dy, Rotation)) return false; X += dx; Y += dy; return true; }
    /// <summary>
    /// Tries the turned shape in place, then 1 and 2 columns left and right. If none of these fit,
    /// the position and rotation stay unchanged.
    /// </summary>
    public void Rotate() { if (Over) return; int next = (Rotation + 1) % 4; foreach (int d in new int[] { 0, -1, 1, -2, 2 }) if (Fits(X + d, Y, next)) { X += d; Rotation = next; return; } }
    public int Clear()
    {
        int found = 0;
        for (int r = 19; r >= 0; r--)
        {
            bool full = true;
            for (int x = 0; x < 10; x++) if (Board[r, x] == 0) full = false;
            if (!full) continue;
            for (int y = r; y > 0; y--) for (int x = 0; x < 10; x++) Board[y, x] = Board[y - 1, x];
            for (int x = 0; x < 10; x++) Board[0, x] = 0;
            // The r++ makes the loop check the same row again, because it now holds the row that
            // was above it.
            found++; r++;
        }
        return found;
    }
    public void Lock()
    {
        foreach (Point p in Cells(Kind, Rotation))
        {
            int by = Y + p.Y;
            // A cell above the top ends the game at once, with no clearing, scoring or spawn.
            if (by < 0) { Over = true; return; }
            Board[by, X + p.X] = Kind + 1;
        }
        int cleared = Clear(); Score += new int[] { 0, 100, 300, 500, 800 }[cleared] * (1 + Lines / 10); Lines += cleared; Spawn();
    }
    public void Step() { if (!Over && !Move(0, 1)) Lock(); }
    /// <summary>
    /// A hard drop scores 2 per row fallen before the piece locks.
    /// </summary>
    public void Drop() { if (Over) return; while (Move(0, 1)) Score += 2; Lock(); }
    /// <summary>
    /// Returns the lowest row the current piece can reach straight down from Y.
    /// </summary>
    public int Ghost() { int y = Y; while (Fits(X, y + 1, Rotation)) y++; return y; }
}
