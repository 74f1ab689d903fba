/*
 * Converts between the engine's JSON text and the request and response objects without a JSON
 * library. SerializeRequest builds the request string by hand. ParseResponse pulls seven fields
 * from a reply, using one regular expression for each field. The two methods share no state.
 */
using System;
using System.Text.RegularExpressions;
using Verse;

namespace RimChess.Chess
{
    public static class SimpleChessJsonParser
    {
        public static string SerializeRequest(ChessAPIRequest request)
        {
            var json = new System.Text.StringBuilder();
            json.Append("{");            
            json.AppendFormat("\"fen\":\"{0}\",", request.fen);
            json.AppendFormat("\"variants\":{0},", request.variants);
            json.AppendFormat("\"depth\":{0},", request.depth);
            // maxThinkingTime has no trailing comma because it is the last field that is always
            // written, and the optional searchmoves pair brings its own leading comma. With
            // defaults and fen X the result is
            // {"fen":"X","variants":1,"depth":12,"maxThinkingTime":50}.
            json.AppendFormat("\"maxThinkingTime\":{0}", request.maxThinkingTime);
            
            // Only include searchmoves if not empty
            if (!string.IsNullOrEmpty(request.searchmoves))
            {
                json.AppendFormat(",\"searchmoves\":\"{0}\"", request.searchmoves);
            }
            
            json.Append("}");
            return json.ToString();
        }

        public static ChessAPIResponse ParseResponse(string json)
        {
            try
            {
                // Fields not found keep their defaults, which are null for strings and 0 for eval
                // and depth. Each pattern takes the first match anywhere in the text, so a key
                // that also appears nested is read from its first appearance.
                var response = new ChessAPIResponse();
                
                // Parse move
                var moveMatch = Regex.Match(json, @"""move""\s*:\s*""([^""]+)""");
                // The string patterns need at least one character between the quotes, so a value
                // like "move":"" does not match and the field stays null.
                if (moveMatch.Success)
                    response.move = moveMatch.Groups[1].Value;
                
                // Parse lan (long algebraic notation)
                var lanMatch = Regex.Match(json, @"""lan""\s*:\s*""([^""]+)""");
                if (lanMatch.Success)
                    response.lan = lanMatch.Groups[1].Value;
                
                // Parse san (standard algebraic notation)
                var sanMatch = Regex.Match(json, @"""san""\s*:\s*""([^""]+)""");
                if (sanMatch.Success)
                    response.san = sanMatch.Groups[1].Value;
                
                // Parse eval
                var evalMatch = Regex.Match(json, @"""eval""\s*:\s*([^,}]+)");
                if (evalMatch.Success)
                {
                    // The capture runs to the next comma or closing brace, so "eval": 0.05, gives
                    // 0.05. A value such as null fails TryParse, and eval stays 0.
                    if (float.TryParse(evalMatch.Groups[1].Value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float eval))
                        response.eval = eval;
                }
                
                // Parse depth
                var depthMatch = Regex.Match(json, @"""depth""\s*:\s*(\d+)");
                if (depthMatch.Success)
                {
                    // Only digits are captured, so a quoted or negative depth does not match and
                    // depth stays 0.
                    if (int.TryParse(depthMatch.Groups[1].Value, out int depth))
                        response.depth = depth;
                }
                
                // Parse fen
                var fenMatch = Regex.Match(json, @"""fen""\s*:\s*""([^""]+)""");
                if (fenMatch.Success)
                    response.fen = fenMatch.Groups[1].Value;
                
                // Parse text
                var textMatch = Regex.Match(json, @"""text""\s*:\s*""([^""]+)""");
                if (textMatch.Success)
                    response.text = textMatch.Groups[1].Value;
                
                return response;
            }
            catch (Exception ex)
            {
                // A null json makes Regex.Match throw, and the exception ends up here, so callers
                // receive null and must check for it.
                Log.Error($"RimChess: Failed to parse JSON response: {ex.Message}");
                return null;
            }
        }
    }
}
