/*
 * Holds an 8x8 chess position together with the side to move, castling rights, en passant square,
 * move counters and a repetition tally, and enforces the rules on it. A move request goes through
 * MakeMove, which checks it with IsValidMove against GetLegalMoves. GetLegalMoves takes each
 * piece's pseudo-legal moves and drops any that IsLegalMove finds would leave the mover's king
 * attacked, testing each one on the live board and then undoing it. After a move is applied,
 * UpdateGameState classifies the new position. ToFEN and LoadFromFEN convert the whole state to
 * and from FEN text, and the mod settings control the debug logging.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace RimChess.Chess
{
    /// <summary>
    /// Coordinates are (file, rank) counted from 0: x 0..7 is a..h and y 0..7 is rank 1..8, with
    /// White starting on y 0 and 1. Move generation, check detection and FEN conversion all share
    /// the one board array. Legality testing edits that array in place and then restores it.
    /// </summary>
    public class ChessBoard
    {
        /// <summary>
        /// Indexed [x, y], that is [file, rank], and null means an empty square. Each piece also
        /// stores its own position, and SetPiece keeps that in step with the index the piece is
        /// placed at.
        /// </summary>
        private ChessPiece[,] board = new ChessPiece[8, 8];
        /// <summary>
        /// A public field that sits alongside the CurrentState property. UpdateGameState rewrites
        /// it after each move, except that it leaves Resigned and Abandoned as they are.
        /// </summary>
        public GameState currentState;
        /// <summary>
        /// The side to move. GetLegalMoves returns nothing for pieces of the other color, so
        /// flipping this value in MakeMove is what hands the turn over.
        /// </summary>
        private PieceColor currentPlayer;
        private List<ChessMove> moveHistory;
        /// <summary>
        /// The square a pawn skipped in its last double step, or null. For example, it is (4,2)
        /// after a white pawn goes from (4,1) to (4,3). MakeMove clears it on every move, and only
        /// a double step sets it again, so it lasts for exactly one reply.
        /// </summary>
        private Vector2i? enPassantTarget;
        /// <summary>
        /// Counts half-moves since the last pawn move or capture. UpdateGameState declares a draw
        /// at 100, which is 50 moves by each side.
        /// </summary>
        private int halfMoveClock; // For 50-move rule
        /// <summary>
        /// Starts at 1 and goes up after each Black move, matching the last FEN field.
        /// </summary>
        private int fullMoveNumber;
        /// <summary>
        /// Keys are the first four FEN fields (placement, side, castling, en passant) recorded
        /// after each move, and values count how often each key has occurred. A count reaching 3
        /// makes UpdateGameState declare a draw.
        /// </summary>
        private Dictionary<string, int> positionHistory; // For threefold repetition

        // Castling rights
        private bool whiteKingsideCastle = true;
        /// <summary>
        /// These flags are only cleared by UpdateCastlingRights, or set from text by LoadFromFEN.
        /// CanCastle still checks the actual king and rook as well, so a true flag alone never
        /// allows castling.
        /// </summary>
        private bool whiteQueensideCastle = true;
        private bool blackKingsideCastle = true;
        private bool blackQueensideCastle = true;

        public GameState CurrentState => currentState;
        public PieceColor CurrentPlayer => currentPlayer;
        /// <summary>
        /// Returns the live list, not a copy, so callers see every recorded move and can change the
        /// list.
        /// </summary>
        public List<ChessMove> MoveHistory => moveHistory;
        public Vector2i? EnPassantTarget => enPassantTarget;

        /// <summary>
        /// Both collections must exist before InitializeBoard runs, because InitializeBoard clears
        /// positionHistory.
        /// </summary>
        public ChessBoard()
        {
            moveHistory = new List<ChessMove>();
            positionHistory = new Dictionary<string, int>();
            InitializeBoard();
        }

        /// <summary>
        /// Places the standard starting setup and resets the turn, state, counters, en passant
        /// square and repetition tally. It does not touch moveHistory or the four castling-right
        /// flags.
        /// </summary>
        public void InitializeBoard()
        {
            // Clear board
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 8; y++)
                    board[x, y] = null;

            // Setup pieces
            // White pieces (pawns, rooks, knights, bishops, queen)
            board[0, 0] = new ChessPiece(PieceType.Rook, PieceColor.White, new Vector2i(0, 0));
            board[1, 0] = new ChessPiece(PieceType.Knight, PieceColor.White, new Vector2i(1, 0));
            board[2, 0] = new ChessPiece(PieceType.Bishop, PieceColor.White, new Vector2i(2, 0));
            board[3, 0] = new ChessPiece(PieceType.Queen, PieceColor.White, new Vector2i(3, 0));
            board[4, 0] = new ChessPiece(PieceType.King, PieceColor.White, new Vector2i(4, 0));
            board[5, 0] = new ChessPiece(PieceType.Bishop, PieceColor.White, new Vector2i(5, 0));
            board[6, 0] = new ChessPiece(PieceType.Knight, PieceColor.White, new Vector2i(6, 0));
            board[7, 0] = new ChessPiece(PieceType.Rook, PieceColor.White, new Vector2i(7, 0));
            
            // White pawns
            for (int x = 0; x < 8; x++)
                board[x, 1] = new ChessPiece(PieceType.Pawn, PieceColor.White, new Vector2i(x, 1));

            // Black pieces
            board[0, 7] = new ChessPiece(PieceType.Rook, PieceColor.Black, new Vector2i(0, 7));
            board[1, 7] = new ChessPiece(PieceType.Knight, PieceColor.Black, new Vector2i(1, 7));
            board[2, 7] = new ChessPiece(PieceType.Bishop, PieceColor.Black, new Vector2i(2, 7));
            board[3, 7] = new ChessPiece(PieceType.Queen, PieceColor.Black, new Vector2i(3, 7));
            board[4, 7] = new ChessPiece(PieceType.King, PieceColor.Black, new Vector2i(4, 7));
            board[5, 7] = new ChessPiece(PieceType.Bishop, PieceColor.Black, new Vector2i(5, 7));
            board[6, 7] = new ChessPiece(PieceType.Knight, PieceColor.Black, new Vector2i(6, 7));
            board[7, 7] = new ChessPiece(PieceType.Rook, PieceColor.Black, new Vector2i(7, 7));
            
            // Black pawns
            for (int x = 0; x < 8; x++)
                board[x, 6] = new ChessPiece(PieceType.Pawn, PieceColor.Black, new Vector2i(x, 6));

            // Initialize game state
            currentPlayer = PieceColor.White;
            currentState = GameState.InProgress;
            halfMoveClock = 0;
            fullMoveNumber = 1;
            enPassantTarget = null;
            positionHistory.Clear();
        }

        /// <summary>
        /// Returns null for an empty square and for any position that fails IsValid. The generators
        /// and attack tests below therefore probe neighbouring squares through this method without
        /// separate range checks.
        /// </summary>
        public ChessPiece GetPiece(Vector2i position)
        {
            if (!position.IsValid()) return null;
            return board[position.x, position.y];
        }

        // Add detailed board state logging for debugging
        public void DebugPrintBoard()
        {
            // Prints rank 8 first, so the log reads like a board seen from White's side. White
            // pieces are uppercase, Black lowercase, and empty squares are '.'. For example, the
            // starting rank 2 prints as 'Rank 2: P P P P P P P P '.
            var settings = RimChessMod.Settings;
            if (settings.debugLevel == DebugLevel.None) return;
            
            // Printing needs a level of at least Detailed or castling logging switched on. Any
            // other level above None prints nothing.
            if (settings.debugLevel >= DebugLevel.Detailed || settings.logCastlingDetails)
            {
                Log.Message("RimChess: Current board state:");
                for (int y = 7; y >= 0; y--)
                {
                    string rankLine = $"Rank {y + 1}: ";
                    for (int x = 0; x < 8; x++)
                    {
                        ChessPiece piece = board[x, y];
                        if (piece == null)
                            rankLine += ". ";
                        else
                        {
                            char pieceChar = piece.type switch
                            {
                                PieceType.Pawn => 'P',
                                PieceType.Rook => 'R',
                                PieceType.Knight => 'N',
                                PieceType.Bishop => 'B',
                                PieceType.Queen => 'Q',
                                PieceType.King => 'K',
                                _ => '?'
                            };
                            if (piece.color == PieceColor.Black)
                                pieceChar = char.ToLower(pieceChar);
                            rankLine += pieceChar + " ";
                        }
                    }
                    Log.Message(rankLine);
                }
                Log.Message("Files:   a b c d e f g h");
            }
        }
        
        /// <summary>
        /// Castling messages appear when castling logging is enabled or the level is at least
        /// Detailed.
        /// </summary>
        private void DebugLogCastling(string message)
        {
            var settings = RimChessMod.Settings;
            if (settings.logCastlingDetails || settings.debugLevel >= DebugLevel.Detailed)
            {
                Log.Message($"RimChess [Castling]: {message}");
            }
        }
        
        /// <summary>
        /// Move messages appear when logGameMoves is set or the level is at least Detailed.
        /// </summary>
        private void DebugLogMove(string message)
        {
            var settings = RimChessMod.Settings;
            if (settings.logGameMoves || settings.debugLevel >= DebugLevel.Detailed)
            {
                Log.Message($"RimChess [Move]: {message}");
            }
        }
        
        /// <summary>
        /// Performance logging needs an exact match on Verbose, unlike the at-least-Detailed tests
        /// of the other helpers.
        /// </summary>
        private void DebugLogPerformance(string message)
        {
            var settings = RimChessMod.Settings;
            if (settings.enablePerformanceLogging || settings.debugLevel == DebugLevel.Verbose)
            {
                Log.Message($"RimChess [Performance]: {message}");
            }
        }

        /// <summary>
        /// Writes the square and updates the piece's own position; passing null only empties the
        /// square. Positions that fail IsValid are ignored. It does not clear the piece's previous
        /// square, so moving a piece also needs a separate SetPiece(from, null).
        /// </summary>
        public void SetPiece(Vector2i position, ChessPiece piece)
        {
            if (!position.IsValid()) return;
            board[position.x, position.y] = piece;
            if (piece != null)
                piece.position = position;
        }

        /// <summary>
        /// Rejects a null move, invalid squares, an empty origin, and a piece of the side not to
        /// move. It then accepts the move only if some legal move has the same from and to. The
        /// isCastling, isEnPassant and promotion flags are not compared, so MakeMove acts on
        /// whatever flags the passed move carries, and callers should pass a move taken from
        /// GetLegalMoves. Any exception is logged and reported as invalid.
        /// </summary>
        public bool IsValidMove(ChessMove move)
        {
            try
            {
                if (move == null || !move.from.IsValid() || !move.to.IsValid())
                {
                    Log.Warning("RimChess: Move validation failed - invalid move or positions");
                    return false;
                }

                ChessPiece piece = GetPiece(move.from);
                if (piece == null)
                {
                    Log.Warning($"RimChess: Move validation failed - no piece at {move.from}");
                    return false;
                }
                
                if (piece.color != currentPlayer)
                {
                    Log.Warning($"RimChess: Move validation failed - piece color {piece.color} doesn't match current player {currentPlayer}");
                    return false;
                }

                var possibleMoves = GetLegalMoves(move.from);
                // On a promotion square, four generated moves share the same from and to, so a
                // move naming any promotion piece matches.
                var validMove = possibleMoves.Any(m => m.from == move.from && m.to == move.to);
                
                if (!validMove)
                {
                    Log.Warning($"RimChess: Move {move.from} to {move.to} is not among {possibleMoves.Count} legal moves for {piece.type} {piece.color}");
                    
                    // Debug the legal moves daha detaylı eğer check'te isek
                    if (IsInCheck(currentPlayer))
                    {
                        // This extra listing, written only while the mover is in check, shows each
                        // legal move for this piece as from->to.
                        Log.Message($"RimChess: King is in check. Legal moves for {piece.type} at {move.from}: {string.Join(", ", possibleMoves.Select(m => $"{m.from}->{m.to}"))}");
                    }
                }
                
                return validMove;
            }
            catch (System.Exception ex)
            {
                Log.Error($"RimChess: Error validating move: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Returns exactly what GetLegalMoves returns.
        /// </summary>
        public List<ChessMove> GetPossibleMoves(Vector2i position)
        {
            return GetLegalMoves(position);
        }

        /// <summary>
        /// Returns an empty list when the square is empty or holds the other side's piece. Each
        /// pseudo-legal move is kept only if IsLegalMove finds the mover's king unattacked
        /// afterwards. An exception also produces an empty list.
        /// </summary>
        public List<ChessMove> GetLegalMoves(Vector2i position)
        {
            try
            {
                ChessPiece piece = GetPiece(position);
                if (piece == null || piece.color != currentPlayer)
                    return new List<ChessMove>();

                var pseudoLegalMoves = GetPseudoLegalMoves(position);
                var legalMoves = new List<ChessMove>();

                // Filter out moves that would leave king in check
                foreach (var move in pseudoLegalMoves)
                {
                    if (IsLegalMove(move))
                        legalMoves.Add(move);
                }

                return legalMoves;
            }
            catch (System.Exception ex)
            {
                Log.Error($"RimChess: Error getting legal moves: {ex}");
                return new List<ChessMove>();
            }
        }

        /// <summary>
        /// Dispatches on piece type to moves that obey the movement and capture rules but ignore
        /// whether the mover's own king ends up in check. GetLegalMoves does that filtering.
        /// </summary>
        private List<ChessMove> GetPseudoLegalMoves(Vector2i position)
        {
            ChessPiece piece = GetPiece(position);
            if (piece == null) return new List<ChessMove>();

            return piece.type switch
            {
                PieceType.Pawn => GetPawnMoves(position),
                PieceType.Rook => GetRookMoves(position),
                PieceType.Knight => GetKnightMoves(position),
                PieceType.Bishop => GetBishopMoves(position),
                PieceType.Queen => GetQueenMoves(position),
                PieceType.King => GetKingMoves(position),
                _ => new List<ChessMove>()
            };
        }

        /// <summary>
        /// White moves toward higher y and Black toward lower y. The double step is only tried
        /// inside the branch where the single step is free, so a blocked pawn on its start row gets
        /// neither move.
        /// </summary>
        private List<ChessMove> GetPawnMoves(Vector2i position)
        {
            var moves = new List<ChessMove>();
            ChessPiece pawn = GetPiece(position);
            if (pawn == null) return moves;

            int direction = pawn.color == PieceColor.White ? 1 : -1;
            int startRow = pawn.color == PieceColor.White ? 1 : 6;
            int promotionRow = pawn.color == PieceColor.White ? 7 : 0;

            // Forward move
            Vector2i forward = new Vector2i(position.x, position.y + direction);
            if (forward.IsValid() && GetPiece(forward) == null)
            {
                // Reaching the last rank produces four moves, one per promotion piece. A white
                // pawn on (0,6) with (0,7) empty therefore adds four entries to the list.
                if (forward.y == promotionRow)
                {
                    // Promotion moves - add with actual promotion type
                    moves.Add(new ChessMove(position, forward, PieceType.Queen));
                    moves.Add(new ChessMove(position, forward, PieceType.Rook));
                    moves.Add(new ChessMove(position, forward, PieceType.Bishop));
                    moves.Add(new ChessMove(position, forward, PieceType.Knight));
                }
                else
                {
                    moves.Add(new ChessMove(position, forward));
                }

                // Double forward from starting position
                if (position.y == startRow)
                {
                    // From y 1, White reaches y 3; from y 6, Black reaches y 4. The destination
                    // must also be empty.
                    Vector2i doubleForward = new Vector2i(position.x, position.y + 2 * direction);
                    if (doubleForward.IsValid() && GetPiece(doubleForward) == null)
                    {
                        moves.Add(new ChessMove(position, doubleForward));
                    }
                }
            }

            // Captures
            Vector2i[] captureOffsets = { new Vector2i(-1, direction), new Vector2i(1, direction) };
            // A diagonal square counts only when an enemy piece stands on it, or when it is the en
            // passant target, which is itself empty.
            foreach (var offset in captureOffsets)
            {
                Vector2i capturePos = position + offset;
                if (capturePos.IsValid())
                {
                    ChessPiece targetPiece = GetPiece(capturePos);
                    if (targetPiece != null && targetPiece.color != pawn.color)
                    {
                        if (capturePos.y == promotionRow)
                        {
                            // Promotion captures - add with actual promotion type
                            moves.Add(new ChessMove(position, capturePos, PieceType.Queen) { isCapture = true });
                            moves.Add(new ChessMove(position, capturePos, PieceType.Rook) { isCapture = true });
                            moves.Add(new ChessMove(position, capturePos, PieceType.Bishop) { isCapture = true });
                            moves.Add(new ChessMove(position, capturePos, PieceType.Knight) { isCapture = true });
                        }
                        else
                        {
                            moves.Add(new ChessMove(position, capturePos) { isCapture = true });
                        }
                    }

                    // En passant
                    if (enPassantTarget.HasValue && capturePos == enPassantTarget.Value)
                    {
                        // Example: a white pawn stands on (4,4) and Black plays (3,6) to (3,4),
                        // which makes the target (3,5). The offset (-1,1) from (4,4) lands on
                        // (3,5), so this move is added. The pawn it removes is then found at
                        // (move.to.x, move.from.y), which is (3,4).
                        moves.Add(new ChessMove(position, capturePos) { isEnPassant = true, isCapture = true });
                    }
                }
            }

            return moves;
        }

        /// <summary>
        /// Walks each of the four orthogonal rays one square at a time. Empty squares are added.
        /// The first occupied square ends the ray, and it is added as a capture only if it holds
        /// the other color.
        /// </summary>
        private List<ChessMove> GetRookMoves(Vector2i position)
        {
            var moves = new List<ChessMove>();
            var directions = new Vector2i[] { new Vector2i(0, 1), new Vector2i(0, -1), new Vector2i(1, 0), new Vector2i(-1, 0) };

            foreach (var direction in directions)
            {
                for (int i = 1; i < 8; i++)
                {
                    Vector2i newPos = new Vector2i(position.x + direction.x * i, position.y + direction.y * i);
                    if (!newPos.IsValid()) break;

                    ChessPiece targetPiece = GetPiece(newPos);
                    if (targetPiece == null)
                    {
                        moves.Add(new ChessMove(position, newPos));
                    }
                    else
                    {
                        if (targetPiece.color != GetPiece(position).color)
                        {
                            moves.Add(new ChessMove(position, newPos) { isCapture = true });
                        }
                        break;
                    }
                }
            }

            return moves;
        }

        /// <summary>
        /// Makes the eight L-shaped jumps with no path check, because knights jump over pieces. A
        /// square is kept if it is empty or held by the other color.
        /// </summary>
        private List<ChessMove> GetKnightMoves(Vector2i position)
        {
            var moves = new List<ChessMove>();
            var offsets = new Vector2i[]
            {
                new Vector2i(2, 1), new Vector2i(2, -1), new Vector2i(-2, 1), new Vector2i(-2, -1),
                new Vector2i(1, 2), new Vector2i(1, -2), new Vector2i(-1, 2), new Vector2i(-1, -2)
            };

            foreach (var offset in offsets)
            {
                Vector2i newPos = position + offset;
                if (newPos.IsValid())
                {
                    ChessPiece targetPiece = GetPiece(newPos);
                    if (targetPiece == null)
                    {
                        moves.Add(new ChessMove(position, newPos));
                    }
                    else if (targetPiece.color != GetPiece(position).color)
                    {
                        moves.Add(new ChessMove(position, newPos) { isCapture = true });
                    }
                }
            }

            return moves;
        }

        /// <summary>
        /// Walks the four diagonal rays in the same way GetRookMoves walks the straight ones: it
        /// stops at the first piece and adds that square only as an enemy capture.
        /// </summary>
        private List<ChessMove> GetBishopMoves(Vector2i position)
        {
            var moves = new List<ChessMove>();
            var directions = new Vector2i[] { new Vector2i(1, 1), new Vector2i(1, -1), new Vector2i(-1, 1), new Vector2i(-1, -1) };

            foreach (var direction in directions)
            {
                for (int i = 1; i < 8; i++)
                {
                    Vector2i newPos = new Vector2i(position.x + direction.x * i, position.y + direction.y * i);
                    if (!newPos.IsValid()) break;

                    ChessPiece targetPiece = GetPiece(newPos);
                    if (targetPiece == null)
                    {
                        moves.Add(new ChessMove(position, newPos));
                    }
                    else
                    {
                        if (targetPiece.color != GetPiece(position).color)
                        {
                            moves.Add(new ChessMove(position, newPos) { isCapture = true });
                        }
                        break;
                    }
                }
            }

            return moves;
        }

        /// <summary>
        /// Joins the rook rays and the bishop rays from the same square. The two sets cannot
        /// overlap, since one set is straight and the other diagonal.
        /// </summary>
        private List<ChessMove> GetQueenMoves(Vector2i position)
        {
            var moves = new List<ChessMove>();
            moves.AddRange(GetRookMoves(position));
            moves.AddRange(GetBishopMoves(position));
            return moves;
        }

        /// <summary>
        /// Produces one-step moves in the eight directions, plus castling. Castling is added as the
        /// king's two-file move to g or c, flagged isCastling. Only MakeCastlingMove moves the
        /// rook.
        /// </summary>
        private List<ChessMove> GetKingMoves(Vector2i position)
        {
            var moves = new List<ChessMove>();
            ChessPiece king = GetPiece(position);
            if (king == null) return moves;

            // Regular king moves
            var offsets = new Vector2i[]
            {
                new Vector2i(0, 1), new Vector2i(0, -1), new Vector2i(1, 0), new Vector2i(-1, 0),
                new Vector2i(1, 1), new Vector2i(1, -1), new Vector2i(-1, 1), new Vector2i(-1, -1)
            };

            foreach (var offset in offsets)
            {
                Vector2i newPos = position + offset;
                if (newPos.IsValid())
                {
                    ChessPiece targetPiece = GetPiece(newPos);
                    if (targetPiece == null)
                    {
                        moves.Add(new ChessMove(position, newPos));
                    }
                    else if (targetPiece.color != king.color)
                    {
                        moves.Add(new ChessMove(position, newPos) { isCapture = true });
                    }
                }
            }

            // Castling
            if (!king.hasMoved && !IsInCheck(king.color))
            {
                // Only an unmoved king that is not in check is considered here. CanCastle repeats
                // both tests along with its own.
                DebugLogCastling($"Considering castling for {king.color} king");
                DebugPrintBoard(); // Her castling denemesinde tahta durumunu göster
                
                // Kingside castling
                if (CanCastle(king.color, true))
                {
                    Vector2i kingTarget = new Vector2i(6, king.color == PieceColor.White ? 0 : 7);
                    moves.Add(new ChessMove(position, kingTarget) { isCastling = true });
                    DebugLogCastling($"Added kingside castling move for {king.color}");
                }

                // Queenside castling
                if (CanCastle(king.color, false))
                {
                    Vector2i kingTarget = new Vector2i(2, king.color == PieceColor.White ? 0 : 7);
                    moves.Add(new ChessMove(position, kingTarget) { isCastling = true });
                    DebugLogCastling($"Added queenside castling move for {king.color}");
                }
            }

            return moves;
        }

        /// <summary>
        /// Requires, in this order: the right flag still set; an unmoved king of this color on x 4;
        /// an unmoved rook of this color in the corner; empty squares between them; the king not in
        /// check; and neither the square it crosses nor its destination attacked. It returns false
        /// at the first test that fails.
        /// </summary>
        private bool CanCastle(PieceColor color, bool kingside)
        {
            DebugLogCastling($"Checking castling for {color} {(kingside ? "kingside" : "queenside")}");
            
            // Check castling rights
            bool hasRights = false;
            if (color == PieceColor.White)
            {
                hasRights = kingside ? whiteKingsideCastle : whiteQueensideCastle;
                DebugLogCastling($"White castling rights - Kingside: {whiteKingsideCastle}, Queenside: {whiteQueensideCastle}");
            }
            else
            {
                hasRights = kingside ? blackKingsideCastle : blackQueensideCastle;
                DebugLogCastling($"Black castling rights - Kingside: {blackKingsideCastle}, Queenside: {blackQueensideCastle}");
            }

            if (!hasRights)
            {
                DebugLogCastling($"Castling not allowed - {color} has lost {(kingside ? "kingside" : "queenside")} castling rights");
                return false;
            }

            int rank = color == PieceColor.White ? 0 : 7;
            
            // Check king position and state
            Vector2i kingPosition = new Vector2i(4, rank);
            ChessPiece king = GetPiece(kingPosition);
            DebugLogCastling($"Checking king at {kingPosition} for {color}");
            
            if (king == null)
            {
                DebugLogCastling($"Castling failed - no king found at {kingPosition}");
                return false;
            }
            
            if (king.type != PieceType.King)
            {
                DebugLogCastling($"Castling failed - piece at {kingPosition} is {king.type}, not King");
                return false;
            }
            
            if (king.color != color)
            {
                DebugLogCastling($"Castling failed - king at {kingPosition} is {king.color}, expected {color}");
                return false;
            }
            
            if (king.hasMoved)
            {
                DebugLogCastling($"Castling failed - {color} king has already moved");
                return false;
            }

            // Check rook position and state  
            Vector2i rookPosition = kingside ? new Vector2i(7, rank) : new Vector2i(0, rank);
            ChessPiece rook = GetPiece(rookPosition);
            DebugLogCastling($"Checking rook at {rookPosition} for {color} {(kingside ? "kingside" : "queenside")} castling");
            
            if (rook == null)
            {
                DebugLogCastling($"Castling failed - no rook found at {rookPosition}");
                return false;
            }
            
            if (rook.type != PieceType.Rook)
            {
                DebugLogCastling($"Castling failed - piece at {rookPosition} is {rook.type}, not Rook");
                return false;
            }
            
            if (rook.color != color)
            {
                DebugLogCastling($"Castling failed - rook at {rookPosition} is {rook.color}, expected {color}");
                return false;
            }
            
            if (rook.hasMoved)
            {
                DebugLogCastling($"Castling failed - {color} rook at {rookPosition} has already moved");
                return false;
            }

            // Check squares between king and rook are empty
            var squaresToCheck = new List<int>();
            // Kingside needs x 5 and 6 empty. Queenside needs x 1, 2 and 3 empty. The b square
            // must be clear even though the king never crosses it, because the rook passes over
            // it.
            if (kingside)
                squaresToCheck.AddRange(new[] { 5, 6 });
            else
                squaresToCheck.AddRange(new[] { 1, 2, 3 });

            // These Log.Message lines are written whatever the debug settings are, unlike the
            // DebugLogCastling lines.
            Log.Message($"RimChess: Checking {squaresToCheck.Count} squares for {color} {(kingside ? "kingside" : "queenside")} castling");
            
            foreach (int file in squaresToCheck)
            {
                Vector2i square = new Vector2i(file, rank);
                ChessPiece pieceOnSquare = GetPiece(square);
                string squareName = $"{(char)('a' + file)}{rank + 1}";
                
                if (pieceOnSquare != null)
                {
                    Log.Message($"RimChess: Castling blocked - square {squareName} ({square}) is occupied by {pieceOnSquare.color} {pieceOnSquare.type}");
                    return false;
                }
                Log.Message($"RimChess: Square {squareName} ({square}) is empty ✓");
            }

            // CASTLING GÜVENLİK KONTROLLERI:

            // 1. King'in şu anki pozisyonu check'te olmamalı
            if (IsInCheck(color))
            {
                Log.Message($"RimChess: Castling not allowed - {color} king is currently in check");
                return false;
            }

            // 2. King'in geçtiği tüm squares check'te olmamalı
            PieceColor enemyColor = color == PieceColor.White ? PieceColor.Black : PieceColor.White;
            
            // Only the square the king crosses is tested here. On the queenside, the b square may
            // be attacked, because only the rook passes it.
            if (kingside)
            {
                // Kingside castling: King e1->f1->g1 (white) veya e8->f8->g8 (black)
                
                // King'in geçtiği f square'i check'te olmamalı
                Vector2i passingSquare = new Vector2i(5, rank); // f square
                string passingSquareName = $"{(char)('a' + 5)}{rank + 1}";
                if (IsSquareAttacked(passingSquare, enemyColor))
                {
                    Log.Message($"RimChess: Castling not allowed - king would pass through attacked square {passingSquareName} ({passingSquare})");
                    return false;
                }
                Log.Message($"RimChess: Passing square {passingSquareName} ({passingSquare}) is safe ✓");
            }
            else
            {
                // Queenside castling: King e1->d1->c1 (white) veya e8->d8->c8 (black)
                
                // King'in geçtiği d square'i check'te olmamalı
                Vector2i passingSquare = new Vector2i(3, rank); // d square
                string passingSquareName = $"{(char)('a' + 3)}{rank + 1}";
                if (IsSquareAttacked(passingSquare, enemyColor))
                {
                    Log.Message($"RimChess: Castling not allowed - king would pass through attacked square {passingSquareName} ({passingSquare})");
                    return false;
                }
                Log.Message($"RimChess: Passing square {passingSquareName} ({passingSquare}) is safe ✓");
            }

            // 3. King'in hedef square'i check'te olmamalı
            Vector2i kingTarget = new Vector2i(kingside ? 6 : 2, rank); // g1/g8 veya c1/c8
            string kingTargetName = $"{(char)('a' + kingTarget.x)}{kingTarget.y + 1}";
            // The destination must also be unattacked. IsLegalMove tests the king's final square
            // again when GetLegalMoves filters this castling move.
            if (IsSquareAttacked(kingTarget, enemyColor))
            {
                Log.Message($"RimChess: Castling not allowed - destination square {kingTargetName} ({kingTarget}) is under attack");
                return false;
            }
            Log.Message($"RimChess: Destination square {kingTargetName} ({kingTarget}) is safe ✓");

            Log.Message($"RimChess: {(kingside ? "Kingside" : "Queenside")} castling is legal for {color} ✓");
            return true;
        }

        /// <summary>
        /// Plays the move on the live board and asks IsInCheck about the mover's color. It then
        /// puts back the mover, the piece that was on the target square, and any pawn removed en
        /// passant. Only the moving piece is shifted: a castling rook stays where it is, and a
        /// promoting pawn keeps its type during the test. Move generation calls this once for each
        /// candidate move.
        /// </summary>
        private bool IsLegalMove(ChessMove move)
        {
            // Make the move temporarily
            try
            {
                ChessPiece piece = GetPiece(move.from);
                if (piece == null) return false;

                ChessPiece capturedPiece = GetPiece(move.to);
                Vector2i originalPos = piece.position;

                // Temporarily make the move
                piece.position = move.to;
                SetPiece(move.to, piece);
                SetPiece(move.from, null);

                // Handle en passant capture
                ChessPiece enPassantCaptured = null;
                if (move.isEnPassant)
                {
                    // The pawn taken en passant sits beside the mover, on the destination's file
                    // and the origin's rank.
                    Vector2i capturedPawnPos = new Vector2i(move.to.x, move.from.y);
                    enPassantCaptured = GetPiece(capturedPawnPos);
                    SetPiece(capturedPawnPos, null);
                }

                // Check if king is in check after move
                bool legal = !IsInCheck(piece.color);

                // Undo the move
                piece.position = originalPos;
                // Putting capturedPiece back also covers a move with no capture, where it is null
                // and the square simply becomes empty again.
                SetPiece(move.from, piece);
                SetPiece(move.to, capturedPiece);

                // Restore en passant captured piece
                if (move.isEnPassant && enPassantCaptured != null)
                {
                    Vector2i capturedPawnPos = new Vector2i(move.to.x, move.from.y);
                    SetPiece(capturedPawnPos, enPassantCaptured);
                }

                return legal;
            }
            catch (System.Exception ex)
            {
                Log.Error($"RimChess: Error in IsLegalMove: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Finds the king and asks whether any enemy piece attacks its square. When no king of that
        /// color is on the board, it reports false, so such a position never counts as check or
        /// checkmate.
        /// </summary>
        public bool IsInCheck(PieceColor color)
        {
            Vector2i kingPos = FindKing(color);
            if (!kingPos.IsValid()) return false; // No king found (invalid position)

            PieceColor enemyColor = color == PieceColor.White ? PieceColor.Black : PieceColor.White;
            return IsSquareAttacked(kingPos, enemyColor);
        }

        /// <summary>
        /// Scans file by file, returns the first king of that color, and returns (-1,-1) when there
        /// is none.
        /// </summary>
        private Vector2i FindKing(PieceColor color)
        {
            for (int x = 0; x < 8; x++)
            {
                for (int y = 0; y < 8; y++)
                {
                    ChessPiece piece = board[x, y];
                    if (piece != null && piece.type == PieceType.King && piece.color == color)
                        return new Vector2i(x, y);
                }
            }
            return new Vector2i(-1, -1); // Invalid position
        }

        /// <summary>
        /// Tests every piece of attackerColor with the attack functions below rather than with move
        /// generation. Because of this, the castling code can call it without recursing back into
        /// castling. It also counts pawn diagonals even when the target square is empty.
        /// </summary>
        private bool IsSquareAttacked(Vector2i target, PieceColor attackerColor)
        {
            for (int x = 0; x < 8; x++)
            {
                for (int y = 0; y < 8; y++)
                {
                    ChessPiece piece = board[x, y];
                    if (piece != null && piece.color == attackerColor)
                    {
                        Vector2i piecePos = new Vector2i(x, y);
                        if (CanPieceAttackSquare(piecePos, target))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The queen case joins the rook and bishop tests. What stands on the target square is
        /// never checked, only the squares in between.
        /// </summary>
        private bool CanPieceAttackSquare(Vector2i piecePos, Vector2i target)
        {
            ChessPiece piece = GetPiece(piecePos);
            if (piece == null) return false;

            return piece.type switch
            {
                PieceType.Pawn => CanPawnAttack(piecePos, target, piece.color),
                PieceType.Rook => CanRookAttack(piecePos, target),
                PieceType.Knight => CanKnightAttack(piecePos, target),
                PieceType.Bishop => CanBishopAttack(piecePos, target),
                PieceType.Queen => CanRookAttack(piecePos, target) || CanBishopAttack(piecePos, target),
                PieceType.King => CanKingAttack(piecePos, target),
                _ => false
            };
        }

        /// <summary>
        /// A pawn attacks only the two diagonal squares one rank ahead. For example, a white pawn
        /// at (3,3) attacks (2,4) and (4,4), and its forward push never counts as an attack.
        /// </summary>
        private bool CanPawnAttack(Vector2i pawnPos, Vector2i target, PieceColor color)
        {
            int direction = color == PieceColor.White ? 1 : -1;
            Vector2i leftAttack = new Vector2i(pawnPos.x - 1, pawnPos.y + direction);
            Vector2i rightAttack = new Vector2i(pawnPos.x + 1, pawnPos.y + direction);

            return target == leftAttack || target == rightAttack;
        }

        /// <summary>
        /// Requires a shared file or rank, then steps toward the target using Math.Sign and fails
        /// at the first occupied square in between. Because the target lies on that line, the walk
        /// always reaches it. For example, a rook at (0,0) aiming at (0,3) checks (0,1) and (0,2).
        /// </summary>
        private bool CanRookAttack(Vector2i rookPos, Vector2i target)
        {
            if (rookPos.x != target.x && rookPos.y != target.y) return false;

            int xDir = System.Math.Sign(target.x - rookPos.x);
            int yDir = System.Math.Sign(target.y - rookPos.y);
            Vector2i current = rookPos + new Vector2i(xDir, yDir);

            // Use direct comparison instead of IsValid()
            while (current != target)
            {
                if (GetPiece(current) != null) return false;
                current = current + new Vector2i(xDir, yDir);
            }

            return true;
        }

        /// <summary>
        /// Any offset of (±2,±1) or (±1,±2) counts, whatever stands in between.
        /// </summary>
        private bool CanKnightAttack(Vector2i knightPos, Vector2i target)
        {
            Vector2i diff = target - knightPos;
            return (System.Math.Abs(diff.x) == 2 && System.Math.Abs(diff.y) == 1) ||
                   (System.Math.Abs(diff.x) == 1 && System.Math.Abs(diff.y) == 2);
        }

        /// <summary>
        /// A square is on a diagonal when |dx| equals |dy|, and stepping works as in the rook test.
        /// For example, from (2,0) to (5,3) it checks (3,1) and (4,2).
        /// </summary>
        private bool CanBishopAttack(Vector2i bishopPos, Vector2i target)
        {
            Vector2i diff = target - bishopPos;
            if (System.Math.Abs(diff.x) != System.Math.Abs(diff.y)) return false;

            int xDir = System.Math.Sign(diff.x);
            int yDir = System.Math.Sign(diff.y);
            Vector2i current = bishopPos + new Vector2i(xDir, yDir);

            // Use direct comparison instead of IsValid()
            while (current != target)
            {
                if (GetPiece(current) != null) return false;
                current = current + new Vector2i(xDir, yDir);
            }

            return true;
        }

        /// <summary>
        /// Any adjacent square counts, but not the king's own square.
        /// </summary>
        private bool CanKingAttack(Vector2i kingPos, Vector2i target)
        {
            Vector2i diff = target - kingPos;
            return System.Math.Abs(diff.x) <= 1 && System.Math.Abs(diff.y) <= 1 && (diff.x != 0 || diff.y != 0);
        }

        /// <summary>
        /// Applies a validated move, then advances the game in this order: special moves, castling
        /// rights, en passant target, counters, history, repetition tally, turn switch, and finally
        /// UpdateGameState. It returns false and changes nothing when IsValidMove rejects the move.
        /// An exception part way through is logged and returns false, and any board changes made
        /// before it stay.
        /// </summary>
        public bool MakeMove(ChessMove move)
        {
            try
            {
                if (!IsValidMove(move))
                {
                    Log.Warning($"RimChess: Invalid move attempted: {move.from} to {move.to}");
                    return false;
                }

                ChessPiece piece = GetPiece(move.from);
                // Read before the board changes, because UpdateCastlingRights and the half-move
                // clock need what stood on the destination. It is null for en passant and for
                // castling.
                ChessPiece capturedPiece = GetPiece(move.to);
                
                DebugLogMove($"Making move {move.from} to {move.to} with {piece.type}");

                // Handle special moves
                if (move.isCastling)
                {
                    // Castling moves both king and rook and sets both hasMoved flags itself, so
                    // the general move code below is skipped.
                    MakeCastlingMove(move);
                }
                else
                {
                    // Handle en passant capture
                    if (move.isEnPassant)
                    {
                        Vector2i capturedPawnPos = new Vector2i(move.to.x, move.from.y);
                        ChessPiece capturedPawn = GetPiece(capturedPawnPos);
                        SetPiece(capturedPawnPos, null);
                        move.capturedPiece = capturedPawn;
                        Log.Message($"RimChess: En passant capture performed");
                    }

                    // Make the move
                    SetPiece(move.to, piece);
                    // The piece is placed at the destination before the origin is emptied, and
                    // SetPiece has already updated piece.position.
                    SetPiece(move.from, null);
                    piece.hasMoved = true;
                    
                    // Handle promotion
                    if (move.promotion.HasValue)
                    {
                        // Promotion changes the type of the existing piece, so the same object
                        // stays on the board.
                        piece.type = move.promotion.Value;
                        Log.Message($"RimChess: Pawn promoted to {move.promotion.Value}");
                    }
                }

                // Update castling rights
                UpdateCastlingRights(move, piece, capturedPiece);

                // Update en passant target
                enPassantTarget = null;
                // After a double step, the target is the midpoint: a move from (4,1) to (4,3)
                // gives (4,2), which ToFEN writes as e3.
                if (piece.type == PieceType.Pawn && System.Math.Abs(move.to.y - move.from.y) == 2)
                {
                    enPassantTarget = new Vector2i(move.from.x, (move.from.y + move.to.y) / 2);
                }

                // Update move counters
                if (piece.type == PieceType.Pawn || move.promotion.HasValue || capturedPiece != null || move.isEnPassant)
                    halfMoveClock = 0;
                else
                    halfMoveClock++;

                // Tested before the turn switches, so the number goes up after Black's move: it
                // stays 1 after White's first move and becomes 2 once Black replies.
                if (currentPlayer == PieceColor.Black)
                    fullMoveNumber++;

                // Store captured piece in move for undo functionality; en passant stored its pawn above
                if (!move.isEnPassant)
                    move.capturedPiece = capturedPiece;

                // Add to move history
                moveHistory.Add(move);

                // Update position history for threefold repetition
                string positionFEN = string.Join(" ", ToFEN().Split(' ').Take(4));
                // The key keeps only the first four FEN fields, so the two counters cannot make a
                // repeated position look different. It is taken before currentPlayer flips, so its
                // side field names the player who just moved. Every key is built the same way, so
                // equal positions still produce equal keys.
                if (positionHistory.ContainsKey(positionFEN))
                    positionHistory[positionFEN]++;
                else
                    positionHistory[positionFEN] = 1;

                // Switch turns
                currentPlayer = currentPlayer == PieceColor.White ? PieceColor.Black : PieceColor.White;

                // Update game state
                UpdateGameState();

                // Check for game end conditions
                if (currentState != GameState.InProgress && currentState != GameState.Check)
                {
                    Log.Message($"RimChess: Game ended with state: {currentState}");
                }

                return true;
            }
            catch (System.Exception ex)
            {
                Log.Error($"RimChess: Error making move: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Works out the side from the king's destination file (6 for kingside, 2 for queenside)
        /// and takes the rank from the king's color. The rook moves from h to f or from a to d. If
        /// the king, the destination or the rook does not fit, it logs an error and returns without
        /// changing the board.
        /// </summary>
        private void MakeCastlingMove(ChessMove move)
        {
            ChessPiece king = GetPiece(move.from);
            Vector2i kingTarget = move.to;
            
            if (king == null || king.type != PieceType.King)
            {
                Log.Error($"RimChess: Castling failed - no king found at {move.from}");
                return;
            }

            // Determine castling type from target square
            bool kingside = kingTarget.x == 6;  // g1 or g8 in 0-indexed coordinates
            bool queenside = kingTarget.x == 2; // c1 or c8 in 0-indexed coordinates
            
            int rank = king.color == PieceColor.White ? 0 : 7;
            
            // Validate target is correct castling destination
            if (!kingside && !queenside)
            {
                Log.Error($"RimChess: Invalid castling destination {kingTarget} - must be g-file (kingside) or c-file (queenside)");
                return;
            }
            
            DebugLogCastling($"Executing {(kingside ? "kingside" : "queenside")} castling for {king.color}");
            
            Vector2i rookOriginal, rookTarget;
            
            if (kingside)
            {
                // Kingside castling
                rookOriginal = new Vector2i(7, rank);  // h1/h8
                rookTarget = new Vector2i(5, rank);    // f1/f8
            }
            else
            {
                // Queenside castling
                rookOriginal = new Vector2i(0, rank);  // a1/a8
                rookTarget = new Vector2i(3, rank);    // d1/d8
            }

            ChessPiece rook = GetPiece(rookOriginal);
            if (rook == null || rook.type != PieceType.Rook)
            {
                Log.Error($"RimChess: Castling failed - no rook found at {rookOriginal}");
                return;
            }

            // Debug board state before move
            DebugLogCastling("Pre-castling board state:");
            DebugLogCastling($"King at {king.position} ({move.from})");
            DebugLogCastling($"Rook at {rook.position} ({rookOriginal})");
            DebugPrintBoard();
            
            // Clear original positions first, then place pieces
            DebugLogCastling($"Moving King from {move.from} to {kingTarget}");
            DebugLogCastling($"Moving Rook from {rookOriginal} to {rookTarget}");
            
            // Step 1: Clear both original squares
            SetPiece(move.from, null);
            // Both origin squares are emptied before either piece is placed, so no later null
            // write can land on a square that was just filled.
            SetPiece(rookOriginal, null);
            
            // Step 2: Update piece positions
            king.position = kingTarget;
            rook.position = rookTarget;
            
            // Step 3: Place pieces in new positions
            SetPiece(kingTarget, king);
            SetPiece(rookTarget, rook);

            // Mark pieces as moved
            king.hasMoved = true;
            rook.hasMoved = true;
            
            // Verify the move was successful
            DebugLogCastling($"Post-castling verification:");
            DebugLogCastling($"King now at {GetPiece(kingTarget)?.position} (expected {kingTarget})");
            DebugLogCastling($"Rook now at {GetPiece(rookTarget)?.position} (expected {rookTarget})");
            DebugLogCastling($"King original position {move.from} now has: {GetPiece(move.from)?.type.ToString() ?? "null"}");
            DebugLogCastling($"Rook original position {rookOriginal} now has: {GetPiece(rookOriginal)?.type.ToString() ?? "null"}");
            
            // Debug board state after move
            DebugPrintBoard();
            DebugLogCastling($"Castling completed successfully - King at {king.position}, Rook at {rook.position}");
        }

        /// <summary>
        /// Rights only change from true to false here. Any king move clears both rights of that
        /// color. A move starting from a corner clears that corner's right. A capture on a corner
        /// clears the captured rook's right; for example, a black bishop taking the white rook on
        /// (7,0) clears whiteKingsideCastle.
        /// </summary>
        private void UpdateCastlingRights(ChessMove move, ChessPiece piece, ChessPiece capturedPiece)
        {
            // Check if king moved
            if (piece.type == PieceType.King)
            {
                if (piece.color == PieceColor.White)
                {
                    whiteKingsideCastle = false;
                    whiteQueensideCastle = false;
                }
                else
                {
                    blackKingsideCastle = false;
                    blackQueensideCastle = false;
                }
            }

            // Check if rook moved
            if (piece.type == PieceType.Rook)
            {
                if (piece.color == PieceColor.White)
                {
                    if (move.from.x == 0 && move.from.y == 0) whiteQueensideCastle = false;
                    if (move.from.x == 7 && move.from.y == 0) whiteKingsideCastle = false;
                }
                else
                {
                    if (move.from.x == 0 && move.from.y == 7) blackQueensideCastle = false;
                    if (move.from.x == 7 && move.from.y == 7) blackKingsideCastle = false;
                }
            }

            // Check if rook was captured
            if (capturedPiece != null && capturedPiece.type == PieceType.Rook)
            {
                if (capturedPiece.color == PieceColor.White)
                {
                    if (move.to.x == 0 && move.to.y == 0) whiteQueensideCastle = false;
                    if (move.to.x == 7 && move.to.y == 0) whiteKingsideCastle = false;
                }
                else
                {
                    if (move.to.x == 0 && move.to.y == 7) blackQueensideCastle = false;
                    if (move.to.x == 7 && move.to.y == 7) blackKingsideCastle = false;
                }
            }
        }

        /// <summary>
        /// Classifies the position for the side now to move. With no legal moves it is checkmate if
        /// in check and stalemate if not. Otherwise the tests run in order: check, the 50-move
        /// rule, threefold repetition, then insufficient material, and the first match ends the
        /// method. The draw tests run only when not in check, so a check on the 100th half-move
        /// reports Check.
        /// </summary>
        private void UpdateGameState()
        {
            // Keep resignation state
            if (currentState == GameState.Resigned || currentState == GameState.Abandoned)
                return;

            // This is the most expensive step, because IsLegalMove runs for every candidate move
            // of every piece.
            var legalMoves = GetAllLegalMoves(currentPlayer);
            var inCheck = IsInCheck(currentPlayer);

            Log.Message($"RimChess: Updating game state - {legalMoves.Count} legal moves, inCheck: {inCheck}");

            if (legalMoves.Count == 0)
            {
                if (inCheck)
                {
                    currentState = GameState.Checkmate;
                    Log.Message($"RimChess: ♔ CHECKMATE! {currentPlayer} has no legal moves and is in check");
                    PieceColor winner = currentPlayer == PieceColor.White ? PieceColor.Black : PieceColor.White;
                    Log.Message($"RimChess: 🏆 {winner} wins by checkmate!");
                }
                else
                {
                    currentState = GameState.Stalemate;
                    Log.Message($"RimChess: 🤝 STALEMATE! {currentPlayer} has no legal moves but is not in check");
                }
                return;
            }

            if (inCheck)
            {
                currentState = GameState.Check;
                Log.Message($"RimChess: ⚠️ CHECK! {currentPlayer} king is in check but has {legalMoves.Count} legal moves");
                return;
            }

            // Check for draw conditions
            if (halfMoveClock >= 100) // 50-move rule
            {
                currentState = GameState.Draw;
                Log.Message($"RimChess: 🤝 DRAW by 50-move rule! Half-move clock: {halfMoveClock}");
                return;
            }

            // Check for threefold repetition
            if (positionHistory.Values.Any(count => count >= 3))
            {
                currentState = GameState.Draw;
                Log.Message($"RimChess: 🤝 DRAW by threefold repetition!");
                return;
            }

            // Check for insufficient material
            if (IsInsufficientMaterial())
            {
                currentState = GameState.Draw;
                Log.Message($"RimChess: 🤝 DRAW by insufficient material!");
                return;
            }

            currentState = GameState.InProgress;
        }

        /// <summary>
        /// Collects the legal moves of every piece of the given color. GetLegalMoves returns
        /// nothing for the side not to move, so this list is empty unless color equals
        /// currentPlayer.
        /// </summary>
        private List<ChessMove> GetAllLegalMoves(PieceColor color)
        {
            var allMoves = new List<ChessMove>();

            for (int x = 0; x < 8; x++)
            {
                for (int y = 0; y < 8; y++)
                {
                    ChessPiece piece = board[x, y];
                    if (piece != null && piece.color == color)
                    {
                        allMoves.AddRange(GetLegalMoves(new Vector2i(x, y)));
                    }
                }
            }

            return allMoves;
        }

        /// <summary>
        /// Collects all pieces other than kings and accepts three cases: none left, a single bishop
        /// or knight, or exactly one bishop for each side with both on squares of the same color.
        /// Every other case returns false, including two knights.
        /// </summary>
        private bool IsInsufficientMaterial()
        {
            var pieces = new List<ChessPiece>();
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 8; y++)
                    if (board[x, y] != null && board[x, y].type != PieceType.King)
                        pieces.Add(board[x, y]);

            // King vs King
            if (pieces.Count == 0) return true;

            // King + Bishop/Knight vs King
            if (pieces.Count == 1)
            {
                var piece = pieces[0];
                return piece.type == PieceType.Bishop || piece.type == PieceType.Knight;
            }

            // King + Bishop vs King + Bishop (same colored bishops)
            if (pieces.Count == 2)
            {
                var whiteBishops = pieces.Where(p => p.type == PieceType.Bishop && p.color == PieceColor.White).ToList();
                var blackBishops = pieces.Where(p => p.type == PieceType.Bishop && p.color == PieceColor.Black).ToList();

                // Square color is (x + y) % 2. Bishops on (2,0) and (5,7) both give 0, so they
                // share a color and the position counts as a draw.
                if (whiteBishops.Count == 1 && blackBishops.Count == 1)
                {
                    // Check if bishops are on same colored squares
                    int whiteSquareColor = (whiteBishops[0].position.x + whiteBishops[0].position.y) % 2;
                    int blackSquareColor = (blackBishops[0].position.x + blackBishops[0].position.y) % 2;
                    return whiteSquareColor == blackSquareColor;
                }
            }

            return false;
        }

        private PieceColor resignedPlayer;

        /// <summary>
        /// Logs, stores the resigning side for GetWinner and sets the state. UpdateGameState later
        /// leaves Resigned in place.
        /// </summary>
        public void Resign(PieceColor resigningPlayer)
        {
            Log.Message($"RimChess: {resigningPlayer} player resigned");
            resignedPlayer = resigningPlayer;
            currentState = GameState.Resigned;
        }

        /// <summary>
        /// Meaningful only for Checkmate, where the side not to move wins, and Resigned, where the
        /// side that did not resign wins. Every other state,
        /// including draws and games still running, returns White, so callers must check the state
        /// first.
        /// </summary>
        public PieceColor GetWinner()
        {
            if (currentState == GameState.Checkmate)
            {
                // Winner is opposite of the player whose turn it would have been
                return currentPlayer == PieceColor.White ? PieceColor.Black : PieceColor.White;
            }
            if (currentState == GameState.Resigned)
            {
                return resignedPlayer == PieceColor.White ? PieceColor.Black : PieceColor.White;
            }
            return PieceColor.White; // Default for draws/stalemates
        }

        /// <summary>
        /// InProgress and Check are not treated as ended.
        /// </summary>
        public bool IsGameEnded()
        {
            return currentState == GameState.Checkmate || 
                   currentState == GameState.Stalemate || 
                   currentState == GameState.Draw || 
                   currentState == GameState.Resigned ||
                   currentState == GameState.Abandoned;
        }

        /// <summary>
        /// Draw gives the same text whichever draw test set it, and states not listed here, such as
        /// InProgress, give 'unknown'.
        /// </summary>
        public string GetGameEndReason()
        {
            return currentState switch
            {
                GameState.Checkmate => "checkmate",
                GameState.Stalemate => "stalemate", 
                GameState.Draw => "draw (50-move rule or threefold repetition)",
                GameState.Resigned => "resignation",
                GameState.Abandoned => "abandoned",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Builds the six FEN fields. Placement runs from rank 8 down to rank 1, left to right, and
        /// turns each run of empty squares into a digit: a rank holding only a white pawn on e4
        /// becomes 4P3. On any exception it returns the standard starting FEN instead.
        /// </summary>
        public string ToFEN()
        {
            try
            {
                string fen = "";

                // Board state
                for (int y = 7; y >= 0; y--)
                {
                    int emptyCount = 0;
                    for (int x = 0; x < 8; x++)
                    {
                        ChessPiece piece = board[x, y];
                        if (piece == null)
                        {
                            emptyCount++;
                        }
                        else
                        {
                            // Writes out any pending run of empty squares before the piece letter.
                            if (emptyCount > 0)
                            {
                                fen += emptyCount.ToString();
                                emptyCount = 0;
                            }

                            char pieceChar = piece.type switch
                            {
                                PieceType.Pawn => 'p',
                                PieceType.Rook => 'r',
                                PieceType.Knight => 'n',
                                PieceType.Bishop => 'b',
                                PieceType.Queen => 'q',
                                PieceType.King => 'k',
                                _ => '?'
                            };

                            if (piece.color == PieceColor.White)
                                pieceChar = char.ToUpper(pieceChar);

                            fen += pieceChar;
                        }
                    }

                    // Writes out a run of empty squares that reaches the h file.
                    if (emptyCount > 0)
                        fen += emptyCount.ToString();

                    if (y > 0)
                        fen += "/";
                }

                // Current player
                fen += " " + (currentPlayer == PieceColor.White ? "w" : "b");

                // Castling rights
                fen += " ";
                // Letters appear in the order K, Q, k, q, and '-' is written when all four rights
                // are gone.
                string castling = "";
                if (whiteKingsideCastle) castling += "K";
                if (whiteQueensideCastle) castling += "Q";
                if (blackKingsideCastle) castling += "k";
                if (blackQueensideCastle) castling += "q";
                fen += string.IsNullOrEmpty(castling) ? "-" : castling;

                // En passant target
                fen += " ";
                if (enPassantTarget.HasValue)
                {
                    // For example, x 4 and y 2 become 'e' and 3, which gives e3.
                    char file = (char)('a' + enPassantTarget.Value.x);
                    int rank = enPassantTarget.Value.y + 1;
                    fen += $"{file}{rank}";
                }
                else
                {
                    fen += "-";
                }

                // Half-move clock and full move number
                fen += $" {halfMoveClock} {fullMoveNumber}";

                return fen;
            }
            catch (System.Exception ex)
            {
                Log.Error($"RimChess: Error generating FEN: {ex}");
                return "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1"; // Default starting position
            }
        }

        /// <summary>
        /// Replaces the position from FEN text that has at least four space-separated fields. The
        /// two counters default to 0 and 1 when they are missing, and any side field other than 'w'
        /// makes Black the side to move. Empty input, fewer than four fields or a placement
        /// without eight ranks only logs a warning and returns. Parsing exceptions, such as a
        /// counter that is not a number, are logged and reset the board with InitializeBoard.
        /// </summary>
        public void LoadFromFEN(string fen)
        {
            try
            {
                if (string.IsNullOrEmpty(fen))
                {
                    Log.Warning("RimChess: Cannot load from empty FEN string");
                    return;
                }

                string[] parts = fen.Split(' ');
                if (parts.Length < 4)
                {
                    Log.Warning($"RimChess: Invalid FEN format: {fen}");
                    return;
                }

                // Parse board; a placement without eight ranks leaves the position untouched
                string[] ranks = parts[0].Split('/');
                if (ranks.Length != 8)
                {
                    Log.Warning($"RimChess: Invalid FEN board format: {parts[0]}");
                    return;
                }

                // Clear board first
                for (int x = 0; x < 8; x++)
                    for (int y = 0; y < 8; y++)
                        board[x, y] = null;

                // FEN lists rank 8 first, so board rank y reads ranks[7 - y].
                for (int y = 0; y < 8; y++)
                {
                    string rank = ranks[7 - y];
                    int x = 0;

                    foreach (char c in rank)
                    {
                        if (char.IsDigit(c))
                        {
                            // A digit skips that many files: '3' moves x from 0 to 3.
                            x += int.Parse(c.ToString());
                        }
                        else
                        {
                            PieceType? type = char.ToLower(c) switch
                            {
                                'p' => PieceType.Pawn,
                                'r' => PieceType.Rook,
                                'n' => PieceType.Knight,
                                'b' => PieceType.Bishop,
                                'q' => PieceType.Queen,
                                'k' => PieceType.King,
                                _ => null
                            };

                            if (type.HasValue)
                            {
                                PieceColor color = char.IsUpper(c) ? PieceColor.White : PieceColor.Black;
                                ChessPiece piece = new ChessPiece(type.Value, color, new Vector2i(x, y));
                                SetPiece(new Vector2i(x, y), piece);
                            }
                            // x moves past every character that is not a digit, including one that
                            // is not a piece letter.
                            x++;
                        }
                    }
                }

                // Parse current player
                currentPlayer = parts[1] == "w" ? PieceColor.White : PieceColor.Black;

                // Parse castling rights
                string castling = parts[2];
                // Each right is set by whether its letter appears anywhere in the field, so '-'
                // clears all four.
                whiteKingsideCastle = castling.Contains('K');
                whiteQueensideCastle = castling.Contains('Q');
                blackKingsideCastle = castling.Contains('k');
                blackQueensideCastle = castling.Contains('q');

                // Parse en passant target
                enPassantTarget = null;
                if (parts[3] != "-")
                {
                    // Turns the square name into coordinates, the inverse of ToFEN: 'e3' gives
                    // file 4 and rank 2.
                    int file = parts[3][0] - 'a';
                    int rank = int.Parse(parts[3][1].ToString()) - 1;
                    enPassantTarget = new Vector2i(file, rank);
                }

                // Parse move counters if available
                if (parts.Length >= 5)
                    halfMoveClock = int.Parse(parts[4]);
                else
                    halfMoveClock = 0;

                if (parts.Length >= 6)
                    fullMoveNumber = int.Parse(parts[5]);
                else
                    fullMoveNumber = 1;

                // Update pieces' hasMoved status based on castling rights
                UpdateMovedStatusFromPosition();

                // FEN holds no hasMoved flags, so UpdateMovedStatusFromPosition derives them
                // first. Then UpdateGameState judges check, mate or draw for the loaded side to
                // move; a resignation or abandonment of the old position does not carry over.
                currentState = GameState.InProgress;
                UpdateGameState();
                Log.Message($"RimChess: Successfully loaded board from FEN: {fen}");
            }
            catch (System.Exception ex)
            {
                Log.Error($"RimChess: Error loading from FEN '{fen}': {ex}");
                // Restores the standard starting setup, turn and counters.
                InitializeBoard(); // Reset to default position on error
            }
        }

        /// <summary>
        /// Derives hasMoved for kings and rooks on their home squares. A king on x 4 of its home
        /// rank counts as moved only when its side has neither right, and each corner rook counts
        /// as moved when its own right is gone. Pieces elsewhere keep the hasMoved value their
        /// constructor gave them. For example, the castling field 'Kq' leaves the white king and
        /// the h1 rook unmoved and marks the a1 rook as moved.
        /// </summary>
        private void UpdateMovedStatusFromPosition()
        {
            // White king
            var whiteKing = GetPiece(new Vector2i(4, 0));
            if (whiteKing != null && whiteKing.type == PieceType.King && whiteKing.color == PieceColor.White)
            {
                whiteKing.hasMoved = !whiteKingsideCastle && !whiteQueensideCastle;
            }

            // Black king
            var blackKing = GetPiece(new Vector2i(4, 7));
            if (blackKing != null && blackKing.type == PieceType.King && blackKing.color == PieceColor.Black)
            {
                blackKing.hasMoved = !blackKingsideCastle && !blackQueensideCastle;
            }

            // White rooks
            var whiteKingsideRook = GetPiece(new Vector2i(7, 0)); // h1
            if (whiteKingsideRook != null && whiteKingsideRook.type == PieceType.Rook)
            {
                whiteKingsideRook.hasMoved = !whiteKingsideCastle;
            }

            var whiteQueensideRook = GetPiece(new Vector2i(0, 0)); // a1
            if (whiteQueensideRook != null && whiteQueensideRook.type == PieceType.Rook)
            {
                whiteQueensideRook.hasMoved = !whiteQueensideCastle;
            }

            // Black rooks
            var blackKingsideRook = GetPiece(new Vector2i(7, 7)); // h8
            if (blackKingsideRook != null && blackKingsideRook.type == PieceType.Rook)
            {
                blackKingsideRook.hasMoved = !blackKingsideCastle;
            }

            var blackQueensideRook = GetPiece(new Vector2i(0, 7)); // a8
            if (blackQueensideRook != null && blackQueensideRook.type == PieceType.Rook)
            {
                blackQueensideRook.hasMoved = !blackQueensideCastle;
            }
        }
    }
}
