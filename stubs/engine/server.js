// Stand-in of the outside chess-engine web API that the mod's ChessAPIHandler calls: an HTTP
// server on loopback. POST a JSON body {fen, depth, maxThinkingTime, variants, searchmoves};
// the reply {move, lan, san, eval, depth, fen, text, type} carries the move that Stockfish (npm
// package "stockfish", WASM) finds for that position, and the FEN after it (chess.js).
// Usage: node engine/server.js [port]   (port also from ENGINE_PORT; default 8420)
'use strict';
const http = require('http');
const { Chess } = require('chess.js');
const initEngine = require('stockfish');

const port = Number(process.argv[2] || process.env.ENGINE_PORT || 8420);

// One search at a time: requests wait their turn in this chain.
let queue = Promise.resolve();

function search(engine, fen, depth, movetime, searchmoves) {
  return new Promise((resolve) => {
    let last = { score: 0, mate: null, depth: 0 };
    engine.listener = (line) => {
      const info = /^info .*\bdepth (\d+).*\bscore (cp|mate) (-?\d+)/.exec(line);
      if (info) last = { depth: Number(info[1]), score: info[2] === 'cp' ? Number(info[3]) : 0, mate: info[2] === 'mate' ? Number(info[3]) : null };
      const best = /^bestmove (\S+)/.exec(line);
      if (best) resolve({ bestmove: best[1], ...last });
    };
    engine.sendCommand('ucinewgame');
    engine.sendCommand(`position fen ${fen}`);
    engine.sendCommand(`go depth ${depth} movetime ${movetime}${searchmoves ? ' searchmoves ' + searchmoves : ''}`);
  });
}

function reply(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

initEngine('lite-single').then((engine) => {
  engine.listener = () => {};
  engine.sendCommand('uci');
  const server = http.createServer((req, res) => {
    if (req.method !== 'POST') return reply(res, 405, { type: 'error', text: 'POST a JSON body with a fen' });
    let body = '';
    req.on('data', (c) => { body += c; });
    req.on('end', () => {
      let request, game;
      try {
        request = JSON.parse(body);
        game = new Chess(request.fen);
      } catch (e) {
        return reply(res, 400, { type: 'error', text: `Invalid request: ${e.message}` });
      }
      if (game.isGameOver()) return reply(res, 400, { type: 'error', text: 'No legal moves in this position' });
      const depth = Math.max(1, Math.min(18, Number(request.depth) || 12));
      const movetime = Math.max(10, Math.min(1000, (Number(request.maxThinkingTime) || 50) * 10));
      queue = queue.then(() => search(engine, request.fen, depth, movetime, request.searchmoves)).then((result) => {
        const uci = result.bestmove;
        const move = game.move({ from: uci.slice(0, 2), to: uci.slice(2, 4), promotion: uci[4] });
        const whiteSign = request.fen.split(' ')[1] === 'b' ? -1 : 1;
        const evalPawns = result.mate !== null ? whiteSign * Math.sign(result.mate) * 100 : whiteSign * result.score / 100;
        reply(res, 200, {
          type: 'move', move: uci, lan: uci, san: move.san, from: move.from, to: move.to,
          eval: evalPawns, depth: result.depth, mate: result.mate, fen: game.fen(),
          text: `Move ${move.from} → ${move.to} (${move.san}): [eval ${evalPawns}] (depth ${result.depth})`
        });
      }).catch((e) => reply(res, 500, { type: 'error', text: e.message }));
    });
  });
  server.listen(port, '127.0.0.1', () => console.log(`chess engine stand-in listening on http://127.0.0.1:${port}/v1`));
});
