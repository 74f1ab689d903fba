/*
 * Exercises the chess rules and the engine-JSON helper without any pawns. Each test builds a
 * ChessBoard, usually from a FEN string, and plays coordinate moves such as "e2e4" through the
 * helpers below. It then checks pieces, the side to move, the game state, the winner or the FEN
 * the board writes back. The constructor starts a fresh host game before each test, and the "host"
 * collection keeps these tests from running alongside the others that share it.
 */
using System.Linq;
using RimChess.Chess;
using Xunit;

namespace RimChess.Tests
{
    [Collection("host")]
    public class ChessBoardTests
    {
        public ChessBoardTests() => TestHost.NewGame();

        static ChessMove M(string uci) => new ChessMove(Sq(uci.Substring(0, 2)), Sq(uci.Substring(2, 2)));
        /// <summary>
        /// Sq turns a square name into board coordinates: the file letter minus 'a' gives x and the
        /// rank digit minus '1' gives y, so "a1" is (0,0), "e4" is (4,3) and "h8" is (7,7). M
        /// splits a four-character string into two such squares.
        /// </summary>
        static Vector2i Sq(string s) => new Vector2i(s[0] - 'a', s[1] - '1');

        [Fact]
        public void LegalMoveIsMadeAndIllegalOneRefused()
        {
            var board = new ChessBoard();
            // e2e5 is a three-square pawn step and is refused. After e2e4 black is to move, so a
            // second white move is refused too.
            Assert.False(board.MakeMove(M("e2e5")));
            Assert.True(board.MakeMove(M("e2e4")));
            Assert.Equal(PieceType.Pawn, board.GetPiece(Sq("e4")).type);
            Assert.Null(board.GetPiece(Sq("e2")));
            Assert.Equal(PieceColor.Black, board.CurrentPlayer);
            Assert.False(board.MakeMove(M("d2d4")));
        }

        /// <summary>Plays moves the way the board window does: the generated legal move with the same squares (and promotion).</summary>
        static ChessBoard Play(string fen, string moves, PieceType? promotion = null)
        {
            var board = new ChessBoard();
            if (fen != null) board.LoadFromFEN(fen);
            foreach (var uci in moves.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Uses the move the board generated, not a bare from/to pair built by M. A null
                // promotion matches only moves whose promotion field is null. If nothing matches,
                // the assert fails with the move text as its message.
                var move = board.GetLegalMoves(Sq(uci.Substring(0, 2))).FirstOrDefault(m => m.to == Sq(uci.Substring(2, 2)) && m.promotion == promotion);
                Assert.True(move != null && board.MakeMove(move), uci);
            }
            return board;
        }

        /// <summary>
        /// Promotion is not compared, so any generated move to the target square counts as legal.
        /// </summary>
        static bool IsLegal(ChessBoard board, string uci) => board.GetLegalMoves(Sq(uci.Substring(0, 2))).Any(m => m.to == Sq(uci.Substring(2, 2)));

        [Fact]
        public void PieceMovesRespectPinsAndCheck()
        {
            var start = new ChessBoard();
            // From the start the b1 knight reaches a3 and c3, and the c1 bishop is boxed in by its
            // own pawns.
            Assert.Equal(new[] { "a3", "c3" }, start.GetLegalMoves(Sq("b1")).Select(m => m.to.ToString()).OrderBy(s => s));
            Assert.Empty(start.GetLegalMoves(Sq("c1")));
            // The e2 bishop stands between the e7 rook and the e1 king, so every bishop move would
            // expose the king.
            Assert.Empty(Play("4k3/4r3/8/8/8/8/4B3/4K3 w - - 0 1", "").GetLegalMoves(Sq("e2")));
            // The rook on h8 checks along the eighth rank, so f8 stays attacked and only leaving
            // the rank, as to d7, is allowed.
            var check = Play("4k3/8/8/8/8/8/8/4K2R w K - 0 1", "h1h8");
            Assert.Equal(GameState.Check, check.CurrentState);
            Assert.False(IsLegal(check, "e8f8"));
            Assert.True(IsLegal(check, "e8d7"));
        }

        [Fact]
        public void GameEndsInMateStalemateOrDraw()
        {
            // Fool's mate: after Qh4 white has no reply, so black is the winner.
            var mate = Play(null, "f2f3 e7e5 g2g4 d8h4");
            Assert.Equal(GameState.Checkmate, mate.CurrentState);
            Assert.Equal(PieceColor.Black, mate.GetWinner());
            var resigned = Play(null, "e2e4");
            resigned.Resign(PieceColor.White);
            Assert.Equal(PieceColor.Black, resigned.GetWinner());
            // After Qf7 the h8 king has no move, because g8, g7 and h7 are covered by the queen
            // and the g6 king, yet it is not in check.
            Assert.Equal(GameState.Stalemate, Play("7k/8/6K1/5Q2/8/8/8/8 w - - 0 1", "f5f7").CurrentState);
            // Capturing the knight leaves king against king.
            Assert.Equal(GameState.Draw, Play("8/8/8/8/8/2k5/8/Kn6 w - - 0 1", "a1b1").CurrentState);
            // The quiet rook move lifts the halfmove clock from 99 to 100. The same move with a
            // clock of 0 below stays in progress.
            Assert.Equal(GameState.Draw, Play("4k3/8/8/8/8/8/8/R3K3 w - - 99 60", "a1a2").CurrentState);
            // The position after g1f3 comes up on plies 1, 5 and 9, and the board reports a draw
            // after the third time.
            Assert.Equal(GameState.Draw, Play(null, "g1f3 g8f6 f3g1 f6g8 g1f3 g8f6 f3g1 f6g8 g1f3").CurrentState);
            Assert.Equal(GameState.InProgress, Play("4k3/8/8/8/8/8/8/R3K3 w - - 0 1", "a1a2").CurrentState);
        }

        [Fact]
        public void CastlingMovesRookAndNeedsSafePathAndRights()
        {
            var castled = Play("r3k2r/8/8/8/8/8/8/R3K2R w KQkq - 0 1", "e1g1");
            Assert.Equal(PieceType.Rook, castled.GetPiece(Sq("f1")).type);
            Assert.StartsWith("r3k2r/8/8/8/8/8/8/R4RK1 b kq", castled.ToFEN());
            // The f2 rook attacks f1 on the kingside path, but not d1 or c1 on the queenside path.
            var attacked = Play("r3k2r/8/8/8/8/8/5r2/R3K2R w KQkq - 0 1", "");
            Assert.False(IsLegal(attacked, "e1g1"));
            Assert.True(IsLegal(attacked, "e1c1"));
            // Each rook leaves its square and comes back, which clears white's K and black's q
            // rights but keeps Q and k.
            var rookMoved = Play("r3k2r/8/8/8/8/8/8/R3K2R w KQkq - 0 1", "h1h2 a8a7 h2h1 a7a8");
            Assert.False(IsLegal(rookMoved, "e1g1"));
            Assert.StartsWith("r3k2r/8/8/8/8/8/8/R3K2R w Qk ", rookMoved.ToFEN());
        }

        [Fact]
        public void EnPassantAndPromotion()
        {
            var ep = Play(null, "e2e4 a7a6 e4e5 d7d5");
            Assert.Contains(" d6 ", ep.ToFEN());
            // Reloading from FEN means the d6 target must survive the write and read; the capture
            // then removes the pawn on d5.
            ep = Play(ep.ToFEN(), "e5d6");
            Assert.Null(ep.GetPiece(Sq("d5")));
            Assert.Equal(PieceColor.White, ep.GetPiece(Sq("d6")).color);
            // With a move pair played after d7d5, the en passant chance has expired.
            Assert.False(IsLegal(Play(null, "e2e4 a7a6 e4e5 d7d5 h2h3 a6a5"), "e5d6"));
            var promoted = Play("8/P6k/8/8/8/8/8/K7 w - - 0 1", "a7a8", PieceType.Knight);
            Assert.Equal(PieceType.Knight, promoted.GetPiece(Sq("a8")).type);
        }

        [Fact]
        public void FenRoundTrips()
        {
            // Position after 1.e4 e5 2.Nf3 Nc6: the two knight moves since the last pawn move give
            // halfmove 2, and the fullmove number is 3.
            const string fen = "r1bqkbnr/pppp1ppp/2n5/4p3/4P3/5N2/PPPP1PPP/RNBQKB1R w KQkq - 2 3";
            Assert.Equal(fen, Play(fen, "").ToFEN());
            Assert.Equal(fen, Play(null, "e2e4 e7e5 g1f3 b8c6").ToFEN());
        }

        [Fact]
        public void EngineJsonRequestOutReplyInMissingFieldsKeepDefaults()
        {
            var request = new ChessAPIRequest { fen = "8/8/8/8/8/8/8/K6k w - - 0 1", depth = 5, searchmoves = "a1a2 a1b1" };
            // The serialized request also carries variants 1 and maxThinkingTime 50, which were
            // not set in the request.
            Assert.Equal("{\"fen\":\"8/8/8/8/8/8/8/K6k w - - 0 1\",\"variants\":1,\"depth\":5,\"maxThinkingTime\":50,\"searchmoves\":\"a1a2 a1b1\"}",
                SimpleChessJsonParser.SerializeRequest(request));
            var reply = SimpleChessJsonParser.ParseResponse("{\"text\":\"Move e2 to e4\", \"eval\": -0.35, \"move\":\"e2e4\", \"depth\":12, \"san\":\"e4\", \"lan\":\"e2e4\"}");
            Assert.Equal(("e2e4", "e4", "e2e4", -0.35f, 12), (reply.move, reply.san, reply.lan, reply.eval, reply.depth));
            var bare = SimpleChessJsonParser.ParseResponse("{\"move\":\"\", \"eval\":null}");
            // An empty move string reads as null, a null eval as 0, and fields that are absent
            // keep their defaults.
            Assert.Equal((null, 0f, 0, null), (bare.move, bare.eval, bare.depth, bare.fen));
            Assert.Null(SimpleChessJsonParser.ParseResponse(null));
        }
    }
}
