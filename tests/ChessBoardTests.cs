using RimChess.Chess;
using Xunit;

namespace RimChess.Tests
{
    [Collection("host")]
    public class ChessBoardTests
    {
        public ChessBoardTests() => TestHost.NewGame();

        static ChessMove M(string uci) => new ChessMove(Sq(uci.Substring(0, 2)), Sq(uci.Substring(2, 2)));
        static Vector2i Sq(string s) => new Vector2i(s[0] - 'a', s[1] - '1');

        [Fact]
        public void LegalMoveIsMadeAndIllegalOneRefused()
        {
            var board = new ChessBoard();
            Assert.False(board.MakeMove(M("e2e5")));
            Assert.True(board.MakeMove(M("e2e4")));
            Assert.Equal(PieceType.Pawn, board.GetPiece(Sq("e4")).type);
            Assert.Null(board.GetPiece(Sq("e2")));
            Assert.Equal(PieceColor.Black, board.CurrentPlayer);
            Assert.False(board.MakeMove(M("d2d4")));
        }
    }
}
