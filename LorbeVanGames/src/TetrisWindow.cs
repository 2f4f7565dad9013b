/*
 * Hosts one Blocks game in a fixed window and runs gravity from a timer whose interval shortens as
 * Lines grows. Keys and the menu drive moves, pause and restart. After any change, Changed saves
 * the best score, retunes the timer and repaints. OnPaint draws the board, the ghost and the
 * piece, then the side panel with scores and the next piece.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// Single-player falling-blocks game window with a saved best score.
internal class TetrisWindow : Form
{
    private Blocks game;
    private Timer timer;
    private bool paused;
    private int best;
    /// <summary>
    /// Index 0 is unused because it means empty. Indexes 1 to 7 match the stored kind plus 1.
    /// </summary>
    private static Color[] colors = new Color[] { Color.Black, Color.Cyan, Color.Gold, Color.MediumPurple, Color.LimeGreen, Color.Crimson, Color.RoyalBlue, Color.Orange };
    public TetrisWindow()
    {
        game = new Blocks(); timer = new Timer();
        Text = "Tetris — LorbeVan · Solo"; ClientSize = new Size(440, 555); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; DoubleBuffered = true; BackColor = Color.FromArgb(13, 18, 39); ForeColor = Color.White; StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;
        // A missing or unreadable file leaves best at 0.
        try { int.TryParse(File.ReadAllText(Path.Combine(Games.Dir, "tetris-best.txt")), out best); } catch { }
        MenuStrip menu = new MenuStrip { BackColor = Color.FromArgb(34, 29, 67), ForeColor = Color.White };
        menu.Items.Add("Nouvelle partie", null, delegate { Restart(); });
        menu.Items.Add("Pause", null, delegate { paused = !paused; Invalidate(); });
        Controls.Add(menu);
        timer.Interval = 650; timer.Tick += delegate { if (!paused && !game.Over) { game.Step(); Changed(); } }; timer.Start();
        // Losing focus pauses the game, and only P or the Pause menu item resumes it.
        Deactivate += delegate { paused = true; Invalidate(); };
        FormClosed += delegate { timer.Dispose(); Save(); };
    }
    /// <summary>
    /// Writes only when the score beats best, and write errors are ignored.
    /// </summary>
    private void Save() { if (game.Score > best) { best = game.Score; try { File.WriteAllText(Path.Combine(Games.Dir, "tetris-best.txt"), best.ToString()); } catch { } } }
    private void Changed() { Save(); timer.Interval = Math.Max(80, 650 - (game.Lines / 10) * 55); Invalidate(); }
    /// <summary>
    /// Saves before the old game is replaced so its score can still count as a record.
    /// </summary>
    private void Restart() { Save(); game = new Blocks(); paused = false; Changed(); }
    protected override bool ProcessCmdKey(ref Message m, Keys k)
    { if (k == Keys.P) { paused = !paused; Invalidate(); return true; } if (k == Keys.R) { Restart(); return true; } if (k == Keys.Left || k == Keys.Right || k == Keys.Down || k == Keys.Up || k == Keys.Space) { if (!paused && !game.Over) { if (k == Keys.Left) game.Move(-1, 0); if (k == Keys.Right) game.Move(1, 0); if (k == Keys.Up) game.Rotate(); if (k == Keys.Down && game.Move(0, 1)) game.Score++; if (k == Keys.Space) game.Drop(); Changed(); } return true; } return base.ProcessCmdKey(ref m, k); }

    private void Cell(Graphics g, int x, int y, int kind, bool ghost)
    { Rectangle r = new Rectangle(16 + x * 24, 48 + y * 24, 23, 23); if (ghost) { using (Pen p = new Pen(colors[kind])) g.DrawRectangle(p, r); } else { using (SolidBrush b = new SolidBrush(colors[kind])) g.FillRectangle(b, r); using (Pen p = new Pen(Color.FromArgb(110, Color.White))) g.DrawLine(p, r.Left + 1, r.Top + 1, r.Right - 1, r.Top + 1); } }
    protected override void OnPaint(PaintEventArgs e)
    { base.OnPaint(e); Graphics g = e.Graphics; using (SolidBrush b = new SolidBrush(Color.FromArgb(20, 29, 51))) g.FillRectangle(b, 15, 47, 241, 481); for (int y = 0; y < 20; y++) for (int x = 0; x < 10; x++) if (game.Board[y, x] > 0) Cell(g, x, y, game.Board[y, x], false);
        // The ghost is drawn first so the real piece covers it where they overlap. Cells above the
        // top row are skipped.
        if (!game.Over) { foreach (Point p in Blocks.Cells(game.Kind, game.Rotation)) if (game.Ghost() + p.Y >= 0) Cell(g, game.X + p.X, game.Ghost() + p.Y, game.Kind + 1, true); foreach (Point p in Blocks.Cells(game.Kind, game.Rotation)) if (game.Y + p.Y >= 0) Cell(g, game.X + p.X, game.Y + p.Y, game.Kind + 1, false); }
        // The next piece is shown in rotation 0 at 20-pixel spacing. A translucent layer dims the
        // board while paused or once the game is over.
        using (Font title = new Font("Segoe UI", 17, FontStyle.Bold)) using (Font small = new Font("Segoe UI", 10))
        { g.DrawString("LorbeVan", title, Brushes.MediumPurple, 270, 49); g.DrawString("TETRIS · SOLO", small, Brushes.White, 273, 87); g.DrawString("Score\n" + game.Score + "\n\nRecord\n" + best + "\n\nLignes  " + game.Lines + "\nNiveau  " + (1 + game.Lines / 10), small, Brushes.White, 273, 124); g.DrawString("Pièce suivante", small, Brushes.LightGray, 273, 316); foreach (Point p in Blocks.Cells(game.Next, 0)) using (SolidBrush b = new SolidBrush(colors[game.Next + 1])) g.FillRectangle(b, 278 + p.X * 20, 345 + p.Y * 20, 19, 19); g.DrawString("← → : déplacer\n↑ : tourner\n↓ : descendre\nEspace : poser\nP : pause / reprise\nR : nouvelle partie", small, Brushes.LightGray, 273, 405); if (paused || game.Over) using (SolidBrush b = new SolidBrush(Color.FromArgb(210, 13, 18, 39))) g.FillRectangle(b, 16, 48, 240, 480); if (paused || game.Over) g.DrawString(game.Over ? "Partie terminée\nR pour rejouer" : "Pause\nP pour reprendre", small, Brushes.White, 47, 251); }
    }
}
