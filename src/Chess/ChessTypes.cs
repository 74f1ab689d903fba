/*
 * The small value types the board, sessions and windows share: a square, a piece, a move and the
 * enums for colour, piece kind, game state and game mode.
 */
using System;

namespace RimChess.Chess
{
    public enum PieceColor { White, Black }

    public enum PieceType { Pawn, Knight, Bishop, Rook, Queen, King }

    public enum GameState { InProgress, Check, Checkmate, Stalemate, Draw, Resigned, Abandoned }

    public enum GameMode { Normal, Ranked, DeathMatch }

    /// <summary>
    /// A square as (file, rank) from 0, so (4, 1) is e2. Anything outside 0..7 is off the board.
    /// </summary>
    public struct Vector2i : IEquatable<Vector2i>
    {
        public int x;
        public int y;

        public Vector2i(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool IsValid() => x >= 0 && x < 8 && y >= 0 && y < 8;

        public bool Equals(Vector2i other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
        public override int GetHashCode() => x * 8 + y;
        public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
        public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
        public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);

        /// <summary>The square's name, as "e2"; "??" off the board.</summary>
        public override string ToString() => IsValid() ? $"{(char)('a' + x)}{y + 1}" : "??";
    }

    public class ChessPiece
    {
        public PieceType type;
        public PieceColor color;
        public Vector2i position;
        public bool hasMoved;

        public ChessPiece(PieceType type, PieceColor color, Vector2i position)
        {
            this.type = type;
            this.color = color;
            this.position = position;
        }
    }

    public class ChessMove
    {
        public Vector2i from;
        public Vector2i to;
        public PieceType? promotion;
        public bool isCapture;
        public bool isEnPassant;
        public bool isCastling;
        public ChessPiece capturedPiece;

        public ChessMove(Vector2i from, Vector2i to, PieceType? promotion = null)
        {
            this.from = from;
            this.to = to;
            this.promotion = promotion;
        }

        /// <summary>Coordinate notation as engines and the server speak it: e2e4, e7e8q.</summary>
        public string ToAlgebraic()
        {
            string text = $"{from}{to}";
            if (promotion.HasValue)
                text += "pnbrqk"[(int)promotion.Value];
            return text;
        }

        public override string ToString() => ToAlgebraic();
    }
}
