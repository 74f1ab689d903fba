/*
 * The board window in which a pawn plays. Each frame it draws the 8x8 board from the session's
 * board as one button per square (the piece's letter, upper case for White), whose turn it is,
 * the game state, both clocks and the move history. The pawn whose turn it is picks one of its
 * pieces and then one of that piece's legal targets; a pawn reaching the last rank is offered the
 * four promotion pieces. Moves go through the session's MakeMove, and Resign through the board.
 */
using System.Collections.Generic;
using System.Linq;
using RimChess.Chess;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimChess
{
    /// <summary>
    /// The virtual properties and Resign are what Window_ChessOnline overrides; the base class
    /// reads players and clocks from the session itself.
    /// </summary>
    public class Window_Chess : Window
    {
        protected readonly ChessGameSession game;
        protected readonly Pawn pawn;
        /// <summary>
        /// The square of the piece the local pawn has picked, or null when none is picked.
        /// </summary>
        private Vector2i? selected;
        /// <summary>
        /// The legal moves of the selected piece; their targets are drawn with "*".
        /// </summary>
        private List<ChessMove> selectedMoves = new List<ChessMove>();
        /// <summary>
        /// Non-null only while several moves share the clicked target, which are the promotion
        /// variants; the side panel offers one button for each.
        /// </summary>
        private List<ChessMove> promotionChoices;

        /// <summary>
        /// The side of one square in pixels; the board spans 8 * 48 = 384.
        /// </summary>
        private const float SQUARE = 48f;

        public Window_Chess(ChessGameSession game, Pawn pawn)
        {
            this.game = game;
            this.pawn = pawn;
            doCloseX = true;
            draggable = true;
            absorbInputAroundWindow = false;
        }

        public override Vector2 InitialSize => new Vector2(760f, 520f);

        /// <summary>
        /// Normal games ask the session; the online window takes the colour from the server.
        /// </summary>
        protected virtual bool LocalIsWhite => game.IsPlayerWhite(pawn);
        protected virtual string OpponentName => game.player2?.Name?.ToStringShort ?? "AI";
        /// <summary>
        /// Any pawn other than player2 is shown player1's time as its own.
        /// </summary>
        protected virtual int LocalClockTicks => pawn == game.player2 ? game.player2TimeRemaining : game.player1TimeRemaining;
        protected virtual int OpponentClockTicks => pawn == game.player2 ? game.player1TimeRemaining : game.player2TimeRemaining;
        /// <summary>
        /// A time control of zero minutes means no clock line is shown.
        /// </summary>
        protected virtual bool HasClock => game.timeControlMinutes > 0;
        /// <summary>
        /// Resigns for the local colour directly on the board, without going through MakeMove.
        /// </summary>
        protected virtual void Resign() => game.board.Resign(LocalIsWhite ? PieceColor.White : PieceColor.Black);

        /// <summary>Drops a half-made pick, as the position may have changed under it.</summary>
        public void OnBoardStateChanged()
        {
            selected = null;
            selectedMoves.Clear();
            promotionChoices = null;
        }

        public override void DoWindowContents(Rect inRect)
        {
            var board = game.board;
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0, 0, inRect.width, 30f), $"{pawn.Name.ToStringShort} ({(LocalIsWhite ? "White" : "Black")}) vs {OpponentName}");
            Text.Font = GameFont.Small;

            float boardTop = 40f;
            // Ranks are drawn from 8 down to 1, so White sits at the bottom. Rank r's row starts
            // at 40 + (7 - r) * 48, which puts rank 1 at y 376.
            for (int rank = 7; rank >= 0; rank--)
            {
                float rowY = boardTop + (7 - rank) * SQUARE;
                Widgets.Label(new Rect(0, rowY, 20f, SQUARE), (rank + 1).ToString());
                for (int file = 0; file < 8; file++)
                {
                    var square = new Vector2i(file, rank);
                    var rect = new Rect(20f + file * SQUARE, rowY, SQUARE, SQUARE);
                    bool target = selectedMoves.Any(m => m.to == square);
                    // Each button reads like "e2 P": "*" marks a target of the selected piece and
                    // "<" marks the selected square itself.
                    string text = $"{square} {PieceLetter(board.GetPiece(square))}{(target ? "*" : "")}{(selected == square ? "<" : "")}";
                    if (Widgets.ButtonText(rect, text))
                        OnSquareClicked(square);
                }
            }

            // The side panel starts 20 pixels right of the board, at x 424, and takes the
            // remaining width less 40.
            var side = new Rect(20f + 8 * SQUARE + 20f, boardTop, inRect.width - 8 * SQUARE - 40f, 8 * SQUARE);
            var listing = new Listing_Standard();
            listing.Begin(side);
            listing.Label($"To move: {board.CurrentPlayer}");
            listing.Label($"State: {StateText(board)}");
            if (HasClock)
                listing.Label($"Clock: you {Clock(LocalClockTicks)}, {OpponentName} {Clock(OpponentClockTicks)}");
            listing.Label(game.CanPlayerMove(pawn) ? "Your move." : "Waiting for opponent...");
            if (promotionChoices != null)
            {
                listing.Label("Promote to:");
                // Picking a choice plays it and leaves the loop, since Play clears the choices.
                foreach (var choice in promotionChoices)
                    if (listing.ButtonText(choice.promotion.ToString()))
                    {
                        Play(choice);
                        break;
                    }
            }
            var history = game.moveHistory ?? new List<string>();
            // Only the last twelve history entries are shown; with fewer, Max keeps the skip at
            // zero.
            listing.Label("Moves: " + string.Join(" ", history.Skip(System.Math.Max(0, history.Count - 12))));
            // Resign is offered only while the game is running and only on the pawn's own turn.
            if (!board.IsGameEnded() && game.CanPlayerMove(pawn) && listing.ButtonText("Resign"))
                Resign();
            listing.End();
        }

        private void OnSquareClicked(Vector2i square)
        {
            var board = game.board;
            // A click on a target of the selected piece plays it. Any other click falls through
            // and is treated as a new pick, so clicking another of your own pieces switches the
            // selection.
            if (selected.HasValue)
            {
                var moves = selectedMoves.Where(m => m.to == square).ToList();
                if (moves.Count == 1)
                {
                    Play(moves[0]);
                    return;
                }
                // Several moves to one square are the promotion variants, and the player chooses
                // among them in the side panel.
                if (moves.Count > 1)
                {
                    promotionChoices = moves;
                    return;
                }
            }

            var piece = board.GetPiece(square);
            // This turn check guards only new picks; playing a target that is already selected
            // goes straight to Play and MakeMove.
            if (!game.CanPlayerMove(pawn))
            {
                Messages.Message("It is not your turn.", MessageTypeDefOf.RejectInput, false);
                return;
            }
            // An empty square or an opposing piece clears the pick. When a piece was selected, the
            // message names the attempted move, as in "e2-e5".
            if (piece == null || piece.color != (LocalIsWhite ? PieceColor.White : PieceColor.Black))
            {
                Messages.Message($"Illegal move: {(selected.HasValue ? $"{selected.Value}-{square}" : $"no piece of yours on {square}")}", MessageTypeDefOf.RejectInput, false);
                OnBoardStateChanged();
                return;
            }
            selected = square;
            // A piece with no legal moves stays selected, with an empty target list.
            selectedMoves = board.GetLegalMoves(square);
            promotionChoices = null;
            if (selectedMoves.Count == 0)
                Messages.Message($"The piece on {square} has no legal moves.", MessageTypeDefOf.RejectInput, false);
        }

        private void Play(ChessMove move)
        {
            // The pick is cleared first, so a refused move also leaves nothing selected.
            OnBoardStateChanged();
            // On success, the window closes if autoCloseUIAfterMove is set.
            if (!game.MakeMove(move, pawn))
                Messages.Message($"Illegal move: {move.ToAlgebraic()}", MessageTypeDefOf.RejectInput, false);
            else if (RimChessMod.Settings.autoCloseUIAfterMove)
                Close();
        }

        private static string PieceLetter(ChessPiece piece)
        {
            if (piece == null) return ".";
            // The string follows PieceType's order from Pawn to King, and Black's letters are
            // lower case, so a black knight shows "n".
            string letter = "PNBRQK"[(int)piece.type].ToString();
            return piece.color == PieceColor.White ? letter : letter.ToLowerInvariant();
        }

        private static string StateText(ChessBoard board)
        {
            if (!board.IsGameEnded())
                return board.CurrentState == GameState.Check ? "Check!" : "In progress";
            // A winner is named only after checkmate or resignation; stalemate, draw and
            // abandonment show only the reason.
            string winner = board.CurrentState == GameState.Checkmate || board.CurrentState == GameState.Resigned
                ? $", {board.GetWinner()} wins" : "";
            return $"Game over: {board.GetGameEndReason()}{winner}";
        }

        private static string Clock(int ticks)
        {
            // Ticks are read at 60 per second and negatives as zero: 9000 ticks give 150 seconds,
            // shown as "2:30".
            int seconds = System.Math.Max(0, ticks) / 60;
            return $"{seconds / 60}:{seconds % 60:D2}";
        }
    }
}
