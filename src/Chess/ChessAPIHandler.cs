/*
 * Asks the outside chess-engine web API for the AI's move. The difficulty (an ELO) follows the
 * pawn's Intellectual skill within the settings' range, and sets the search depth and thinking
 * time. Replies are cached by position. Any failure goes to the caller's onError.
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
    public static class ChessAPIHandler
    {
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private static int cacheHits;
        private static int cacheMisses;

        /// <summary>Maps Intellectual 0..20 onto minAIDifficulty..maxAIDifficulty by the chosen scaling.</summary>
        public static int GetAIDifficulty(Pawn pawn)
        {
            var settings = RimChessMod.Settings;
            float t = (pawn?.skills?.GetSkill(SkillDefOf.Intellectual)?.Level ?? 0) / 20f;
            switch (settings.difficultyScaling)
            {
                case DifficultyScaling.Exponential: t = t * t; break;
                case DifficultyScaling.Logarithmic: t = Mathf.Log(1f + 20f * t) / Mathf.Log(21f); break;
            }
            return Mathf.RoundToInt(settings.minAIDifficulty + (settings.maxAIDifficulty - settings.minAIDifficulty) * t);
        }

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

        public static IEnumerator GetBestMoveCoroutine(ChessBoard board, Pawn pawn, Action<ChessMove> onMove, Action<string> onError)
        {
            var settings = RimChessMod.Settings;
            if (!settings.enableAPIIntegration)
            {
                onError?.Invoke("Chess API integration is disabled");
                yield break;
            }

            int difficulty = GetAIDifficulty(pawn);
            int seconds = GetThinkingTimeFromDifficulty(difficulty);
            var request = new ChessAPIRequest
            {
                fen = board.ToFEN(),
                depth = GetDepthFromDifficulty(difficulty),
                maxThinkingTime = Mathf.Clamp(seconds * 10, 10, 100)
            };
            string key = request.fen + "|" + request.depth;

            if (cache.TryGetValue(key, out string moveText))
            {
                cacheHits++;
            }
            else
            {
                cacheMisses++;
                var post = Task.Run(() => Post(settings.chessApiUrl, SimpleChessJsonParser.SerializeRequest(request), (seconds + 5) * 1000));
                while (!post.IsCompleted)
                    yield return null;
                if (post.IsFaulted)
                {
                    onError?.Invoke($"No reply from {settings.chessApiUrl}: {post.Exception?.GetBaseException().Message}");
                    yield break;
                }
                var response = SimpleChessJsonParser.ParseResponse(post.Result);
                moveText = response?.lan ?? response?.move;
                if (string.IsNullOrEmpty(moveText))
                {
                    onError?.Invoke($"Reply holds no move: {response?.text ?? post.Result}");
                    yield break;
                }
            }

            var legal = AllLegalMoves(board);
            var move = legal.FirstOrDefault(m => m.ToAlgebraic() == moveText)
                       ?? legal.FirstOrDefault(m => m.ToAlgebraic().Substring(0, 4) == moveText.Substring(0, Math.Min(4, moveText.Length)) && m.promotion == PieceType.Queen);
            if (move == null)
            {
                onError?.Invoke($"Engine move {moveText} is not legal here");
                yield break;
            }
            if (cache.Count < settings.maxCacheSize)
                cache[key] = moveText;

            if (settings.allowAIBlunders && Rand.Chance(settings.aiMistakeChance))
                move = legal.RandomElement();
            onMove?.Invoke(move);
        }

        private static List<ChessMove> AllLegalMoves(ChessBoard board)
        {
            var moves = new List<ChessMove>();
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 8; y++)
                    moves.AddRange(board.GetLegalMoves(new Vector2i(x, y)));
            return moves;
        }

        private static string Post(string url, string json, int timeoutMs)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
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
