/*
 * Asks the outside chess-engine web API for the AI's move. The difficulty (an ELO) follows the
 * pawn's Intellectual skill within the settings' range, and sets the search depth and thinking
 * time. Replies are cached by position. With the integration off, or when the engine gives no
 * reply, no move or an illegal one, the AI picks a move locally; only a position without a legal
 * move goes to the caller's onError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimChess.Chess
{
    /// <summary>
    /// Every member is static, so the cache and its counters live for the whole process and are
    /// shared by all games until ClearCache.
    /// </summary>
    public static class ChessAPIHandler
    {
        /// <summary>
        /// Maps "FEN|depth" to the engine's move text. It is filled only with moves found legal;
        /// once it holds maxCacheSize entries, new positions are no longer added and existing ones
        /// stay.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private static int cacheHits;
        private static int cacheMisses;

        /// <summary>Maps Intellectual 0..20 onto minAIDifficulty..maxAIDifficulty by the chosen scaling.</summary>
        public static int GetAIDifficulty(Pawn pawn)
        {
            var settings = RimChessMod.Settings;
            // Level 0..20 becomes t in 0..1. A null pawn, skill tracker or skill counts as level
            // 0, which gives minAIDifficulty.
            float t = (pawn?.skills?.GetSkill(SkillDefOf.Intellectual)?.Level ?? 0) / 20f;
            switch (settings.difficultyScaling)
            {
                // Squaring holds low levels down: level 10 gives t 0.5, then 0.25.
                case DifficultyScaling.Exponential: t = t * t; break;
                // Lifts low levels: level 10 gives ln 11 / ln 21, about 0.79, while level 0 stays
                // 0 and level 20 stays 1.
                case DifficultyScaling.Logarithmic: t = Mathf.Log(1f + 20f * t) / Mathf.Log(21f); break;
            }
            // For example, with a range of 800..2000 and t 0.5 the result is 800 + 1200 * 0.5 =
            // 1400.
            return Mathf.RoundToInt(settings.minAIDifficulty + (settings.maxAIDifficulty - settings.minAIDifficulty) * t);
        }

        /// <summary>
        /// Integer division, so difficulty 1400 gives depth 9; anything below 300 gives 1, and 2700
        /// or more gives 18.
        /// </summary>
        public static int GetDepthFromDifficulty(int difficulty) => Mathf.Clamp(difficulty / 150, 1, 18);

        /// <summary>Seconds, never above the settings' maxAIThinkTime.</summary>
        public static int GetThinkingTimeFromDifficulty(int difficulty) =>
            Mathf.Clamp(1 + difficulty / 500, 1, Math.Max(1, RimChessMod.Settings.maxAIThinkTime));

        public static void ClearCache()
        {
            cache.Clear();
            cacheHits = 0;
            cacheMisses = 0;
        }

        public static string GetCacheStatistics() => $"{cache.Count} positions, {cacheHits} hits, {cacheMisses} misses";

        /// <summary>
        /// Runs as a coroutine: it yields once per frame while the request runs on a worker thread,
        /// and it ends by calling onMove or by handing over to MoveLocally.
        /// </summary>
        public static IEnumerator GetBestMoveCoroutine(ChessBoard board, Pawn pawn, Action<ChessMove> onMove, Action<string> onError)
        {
            var settings = RimChessMod.Settings;
            if (!settings.enableAPIIntegration)
            {
                MoveLocally(board, null, onMove, onError);
                yield break;
            }

            int difficulty = GetAIDifficulty(pawn);
            // Difficulty 1400 gives 1 + 1400 / 500 = 3 seconds, unless maxAIThinkTime is lower.
            int seconds = GetThinkingTimeFromDifficulty(difficulty);
            // maxThinkingTime is ten per second of thinking time, clamped to 10..100, so 3 seconds
            // sends 30.
            var request = new ChessAPIRequest
            {
                fen = board.ToFEN(),
                depth = GetDepthFromDifficulty(difficulty),
                maxThinkingTime = Mathf.Clamp(seconds * 10, 10, 100)
            };
            // The key includes the depth, so the same position asked at another difficulty is a
            // separate entry.
            string key = request.fen + "|" + request.depth;

            // A cached move skips the request but still goes through the legality check below.
            if (cache.TryGetValue(key, out string moveText))
            {
                cacheHits++;
            }
            else
            {
                cacheMisses++;
                // The blocking Post runs on a worker thread; its timeout is the thinking time plus
                // five seconds, which is 8000 ms for 3 seconds.
                var post = Task.Run(() => Post(settings.chessApiUrl, SimpleChessJsonParser.SerializeRequest(request), (seconds + 5) * 1000));
                // Yields one frame at a time so the game keeps running while the reply is awaited.
                while (!post.IsCompleted)
                    yield return null;
                // Any exception from the request, such as a timeout or an HTTP error status,
                // faults the task; the turn then goes to the local AI with the reason logged.
                if (post.IsFaulted)
                {
                    MoveLocally(board, $"No reply from {settings.chessApiUrl}: {post.Exception?.GetBaseException().Message}", onMove, onError);
                    yield break;
                }
                var response = SimpleChessJsonParser.ParseResponse(post.Result);
                // The lan field is preferred; move is used only when lan is null.
                moveText = response?.lan ?? response?.move;
                if (string.IsNullOrEmpty(moveText))
                {
                    MoveLocally(board, $"Reply holds no move: {response?.text ?? post.Result}", onMove, onError);
                    yield break;
                }
            }

            var legal = AllLegalMoves(board);
            // An exact match wins. Otherwise a queen promotion with the same from and to squares
            // is accepted, so "e7e8" from the engine matches the legal "e7e8q".
            var move = legal.FirstOrDefault(m => m.ToAlgebraic() == moveText)
                       ?? legal.FirstOrDefault(m => m.ToAlgebraic().Substring(0, 4) == moveText.Substring(0, Math.Min(4, moveText.Length)) && m.promotion == PieceType.Queen);
            if (move == null)
            {
                MoveLocally(board, $"Engine move {moveText} is not legal here", onMove, onError);
                yield break;
            }
            // A move is cached only after it is found legal. The text stored is the engine's, so a
            // blunder chosen below never enters the cache.
            if (cache.Count < settings.maxCacheSize)
                cache[key] = moveText;

            // With allowAIBlunders on, aiMistakeChance replaces the engine's move with a uniformly
            // random legal one.
            if (settings.allowAIBlunders && Rand.Chance(settings.aiMistakeChance))
                move = legal.RandomElement();
            onMove?.Invoke(move);
        }

        /// <summary>
        /// The local AI: with improvedAI a mating move, else the capture of the most valuable
        /// piece, else any legal move; without it a random legal move.
        /// </summary>
        private static void MoveLocally(ChessBoard board, string failure, Action<ChessMove> onMove, Action<string> onError)
        {
            // A null failure means the integration is off, so nothing is logged.
            if (failure != null)
                Log.Warning($"RimChess: {failure}; the local AI moves instead");
            var legal = AllLegalMoves(board);
            // With no legal move, as in checkmate or stalemate, onError is called and no move is
            // made.
            if (legal.Count == 0)
            {
                onError?.Invoke("No legal move for the local AI");
                return;
            }
            ChessMove move = null;
            // When no move gives mate, the capture whose target holds the highest PieceType wins,
            // from King down to Pawn. An en passant capture lands on an empty square, so it does
            // not count as a capture here.
            if (RimChessMod.Settings.improvedAI)
            {
                string fen = board.ToFEN();
                // Each candidate is played on a fresh board loaded from the same FEN, so the real
                // board is never changed; the first move that leaves the opponent checkmated is
                // taken.
                move = legal.FirstOrDefault(m =>
                       {
                           var copy = new ChessBoard();
                           copy.LoadFromFEN(fen);
                           return copy.MakeMove(m) && copy.CurrentState == GameState.Checkmate;
                       })
                       ?? legal.Where(m => board.GetPiece(m.to) != null).OrderByDescending(m => (int)board.GetPiece(m.to).type).FirstOrDefault();
            }
            // The random move is also the fallback when improvedAI finds neither a mate nor a
            // capture.
            onMove?.Invoke(move ?? legal.RandomElement());
        }

        /// <summary>
        /// Asks the board for the moves from each of the 64 squares; which side's pieces yield
        /// moves is left to GetLegalMoves.
        /// </summary>
        private static List<ChessMove> AllLegalMoves(ChessBoard board)
        {
            var moves = new List<ChessMove>();
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 8; y++)
                    moves.AddRange(board.GetLegalMoves(new Vector2i(x, y)));
            return moves;
        }

        /// <summary>
        /// Sends json as a UTF-8 body and returns the whole reply text. An HTTP error status or the
        /// timeout surfaces as a WebException, which faults the caller's task.
        /// </summary>
        private static string Post(string url, string json, int timeoutMs)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            // HttpWebRequest applies this timeout to GetRequestStream and GetResponse, not to
            // reading the body.
            request.Timeout = timeoutMs;
            byte[] body = Encoding.UTF8.GetBytes(json);
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
