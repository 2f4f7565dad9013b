using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class GamesTests
{
    [Fact]
    public void SelfTestPasses()
    {
        string home = Programs.TempDir();
        Assert.Equal(0, Programs.Run(Programs.Bin("LorbeVanGames", "LorbeVanGames.exe"), "--self-test", home));
        Assert.Contains("PASS", File.ReadAllText(Path.Combine(home, "LorbeVan", "Games", "self-test.log")));
    }

    private class KeyedTetrisWindow : TetrisWindow
    {
        public Blocks Game { get { return (Blocks)typeof(TetrisWindow).GetField("game", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this); } }
        public void Press(Keys key) { Message message = new Message(); ProcessCmdKey(ref message, key); }
    }

    [Fact]
    public void FallingBlocksTakesKeysAndSavesTheBestScoreOnClose()
    {
        Games.Dir = Programs.TempDir();
        using (var window = new KeyedTetrisWindow())
        {
            window.Show(); Application.DoEvents();
            window.Press(Keys.Space);
            int score = window.Game.Score;
            Assert.True(score > 0);
            Assert.Equal(4, CountFilled(window.Game));
            window.Press(Keys.P);
            window.Press(Keys.Space);
            Assert.Equal(4, CountFilled(window.Game));
            window.Close(); Application.DoEvents();
            Assert.Equal(score.ToString(), File.ReadAllText(Path.Combine(Games.Dir, "tetris-best.txt")));
        }
    }

    private static int CountFilled(Blocks game) { int n = 0; foreach (int cell in game.Board) if (cell > 0) n++; return n; }

    [Fact]
    public void BlocksScoresClearedLinesTimesTheLevelAndKicksOffTheWall()
    {
        var game = new Blocks { Lines = 10, Kind = 0, Rotation = 1, X = 0, Y = 16 };
        for (int y = 16; y < 20; y++) for (int x = 0; x < 10; x++) if (x != 2) game.Board[y, x] = 1;
        game.Lock();
        Assert.Equal(1600, game.Score);
        Assert.Equal(14, game.Lines);

        game = new Blocks { Kind = 0, Rotation = 1, X = -2, Y = 5 };
        game.Rotate();
        Assert.Equal(2, game.Rotation);
        Assert.Equal(0, game.X);
    }
}
