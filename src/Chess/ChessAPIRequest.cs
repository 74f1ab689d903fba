/*
 * Holds the data passed to and from the engine. SimpleChessJsonParser.SerializeRequest writes out
 * ChessAPIRequest. ParseResponse fills ChessAPIResponse but sets only move, lan, san, eval, depth,
 * fen and text, so every other field keeps its default.
 */
using System;

namespace RimChess.Chess
{
    [Serializable]
    public class ChessAPIRequest
    {
        /// <summary>
        /// fen is the only request field without a default, so it must be set before serializing.
        /// With only fen set, the request still carries variants 1, depth 12 and maxThinkingTime
        /// 50.
        /// </summary>
        public string fen; // mandatory
        public int variants = 1; // optional
        public int depth = 12; // optional
        public int maxThinkingTime = 50; // optional
        /// <summary>
        /// When searchmoves is empty or null, the searchmoves key is left out of the serialized
        /// request entirely.
        /// </summary>
        public string searchmoves = ""; // optional - space separated moves
    }

    [Serializable]
    public class ChessAPIResponse
    {
        // Main response fields
        public string text;      // text,
        /// <summary>
        /// Stays 0 when the reply holds no numeric eval, so a real 0 cannot be told apart from a
        /// missing value.
        /// </summary>
        public float eval;       // 0.05,
        public string move;      // e3d4, i.e. moves run together with no seperator,
        public string fen;       // the resulting fen
        public int depth;        // 15,
        public float winChance;  // 12.43,
        
        // Alternative moves/continuations
        public string[] continuationArr; // Alternative moves
        
        // Evaluation details
        public int? mate;        // null,
        public string centipawns; // "35",
        
        // Move notation formats
        public string san;       // e4, short algebraic notation
        public string lan;       // e2e4, long algebraic notation
        
        // Position details
        public string turn;      // "w",
        public string color;     // "w",
        public string piece;     // "p",
        public string flags;     // "be",
        
        // Move characteristics
        public bool isCapture;   // false,
        public bool isCastling;  // false,
        public bool isPromotion; // false,
        
        // Alternative move formats
        public string from;      // "e2",
        public string to;        // "e4",
        public string fromNumeric; // "52",
        public string toNumeric; // "28",
        
        // Task and timing
        public string taskId;    // "task-669d975c-b159-45ef-a3ee-30b356784667",
        public int time;         // 27,
        
        // Response type
        public string type;      // "move",
        
        // Promotion info
        public string promotion; // null,
    }
}
