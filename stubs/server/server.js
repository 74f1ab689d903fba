// Stand-in of the online game server that the mod's NetworkManager talks to over Socket.IO
// (npm package "socket.io", Engine.IO v4), on loopback. Written from the client's events:
// accounts in memory, matchmaking by ELO, a move relay checked by chess.js, clocks, game over
// with ELO updates, a leaderboard, game sync and reconnect.
// Usage: node server/server.js [port]   (port also from PORT; default 3100)
'use strict';
const http = require('http');
const crypto = require('crypto');
const { Server } = require('socket.io');
const { Chess } = require('chess.js');

const port = Number(process.argv[2] || process.env.PORT || 3100);
const MATCH_RANGE = 400;          // widest ELO gap that matchmaking pairs
const SEARCH_TIMEOUT_MS = 30000;  // a search with no partner ends with no_games_found
const DEFAULT_MINUTES = 30;       // time control when two searchers are paired
const K = 32;

const accounts = new Map();   // username -> account
const openGames = new Map();  // gameId -> { gameId, host, timeControl }
const searchers = new Map();  // username -> timeout handle
const games = new Map();      // gameId -> game
let nextUserId = 1;

const hash = (password) => crypto.createHash('sha256').update(String(password)).digest('hex');
const httpServer = http.createServer();
const io = new Server(httpServer);

function send(username, event, data) {
  const account = accounts.get(username);
  if (account && account.socketId) io.to(account.socketId).emit(event, data);
}

function userInfo(a) {
  return { userId: a.userId, username: a.username, elo: a.elo, gamesPlayed: a.gamesPlayed, gamesWon: a.gamesWon };
}

function removeFromMatchmaking(username) {
  clearTimeout(searchers.get(username));
  searchers.delete(username);
  for (const [id, open] of openGames) if (open.host === username) openGames.delete(id);
}

function startGame(gameId, a, b, timeControl) {
  removeFromMatchmaking(a);
  removeFromMatchmaking(b);
  const [white, black] = Math.random() < 0.5 ? [a, b] : [b, a];
  const ms = timeControl * 60 * 1000;
  const game = { gameId, white, black, timeControl, chess: new Chess(), clock: { w: ms, b: ms }, turnStartedAt: Date.now(), startedAt: Date.now(), moves: [], over: false };
  games.set(gameId, game);
  for (const [me, other, color] of [[white, black, 'white'], [black, white, 'black']])
    send(me, 'match_found', { gameId, yourColor: color, timeControl, opponent: { username: other, elo: accounts.get(other).elo } });
}

function remaining(game, side) {
  const running = !game.over && game.chess.turn() === side ? Date.now() - game.turnStartedAt : 0;
  return Math.max(0, game.clock[side] - running);
}

function endGame(game, reason, winner, extra = {}) {
  if (game.over) return;
  game.over = true;
  game.clock.w = remaining(game, 'w');
  game.clock.b = remaining(game, 'b');
  const loser = winner ? (winner === game.white ? game.black : game.white) : null;
  const data = { gameId: game.gameId, reason, result: winner ? (winner === game.white ? 'white' : 'black') : 'draw',
    totalMoves: game.moves.length, finalFen: game.chess.fen(), ...extra };
  const seconds = Math.round((Date.now() - game.startedAt) / 1000);
  data.gameDuration = `${Math.floor(seconds / 60)}:${String(seconds % 60).padStart(2, '0')}`;
  for (const name of [game.white, game.black]) accounts.get(name).gamesPlayed++;
  if (winner) {
    const w = accounts.get(winner), l = accounts.get(loser);
    const expected = 1 / (1 + Math.pow(10, (l.elo - w.elo) / 400));
    const change = Math.max(1, Math.round(K * (1 - expected)));
    w.elo += change; l.elo -= change; w.gamesWon++;
    Object.assign(data, { winner, loser, winnerEloChange: change, loserEloChange: -change, winnerNewElo: w.elo, loserNewElo: l.elo });
  }
  for (const name of [game.white, game.black]) send(name, 'game_over', data);
}

function syncData(game, username) {
  return { gameId: game.gameId, fen: game.chess.fen(), turn: game.chess.turn() === 'w' ? 'white' : 'black',
    isPlayerWhite: username === game.white, gameStatus: game.over ? 'ended' : 'active', lastMove: game.moves[game.moves.length - 1] || '',
    moves: game.moves, timerData: { player1Time: Math.round(remaining(game, 'w') / 1000), player2Time: Math.round(remaining(game, 'b') / 1000),
      currentPlayer: game.chess.turn() === 'w' ? 1 : 2, lastUpdate: Date.now() } };
}

io.on('connection', (socket) => {
  let user = null;
  socket.emit('connection_confirmed', { socketId: socket.id });
  const authed = (handler) => (data = {}) => {
    if (!user) return socket.emit('error', { message: 'Log in first' });
    handler(data);
  };
  const playerGame = (data) => {
    const game = games.get(data.gameId);
    return game && (game.white === user.username || game.black === user.username) ? game : null;
  };

  socket.on('register', ({ username, password } = {}) => {
    if (!username || !password) return socket.emit('registration_failure', { reason: 'Username and password are required' });
    if (accounts.has(username)) return socket.emit('registration_failure', { reason: 'Username already taken' });
    accounts.set(username, { userId: nextUserId++, username, password: hash(password), elo: 1200, gamesPlayed: 0, gamesWon: 0, socketId: null });
    socket.emit('registration_success', { username });
  });

  socket.on('login', ({ username, password } = {}) => {
    const account = accounts.get(username);
    if (!account) return socket.emit('login_failure', { reason: 'No such user' });
    if (account.password !== hash(password)) return socket.emit('login_failure', { reason: 'Wrong password' });
    account.socketId = socket.id;
    user = account;
    socket.emit('login_success', userInfo(account));
  });

  socket.on('create_game', authed(({ timeControl }) => {
    removeFromMatchmaking(user.username);
    const gameId = crypto.randomUUID();
    openGames.set(gameId, { gameId, host: user.username, timeControl: Number(timeControl) || DEFAULT_MINUTES });
    socket.emit('waiting_for_opponent', { gameId });
  }));

  socket.on('search_for_game', authed(() => {
    const me = user.username;
    const candidates = [...[...openGames.values()].map((g) => ({ name: g.host, open: g })), ...[...searchers.keys()].map((name) => ({ name }))]
      .filter((c) => c.name !== me && Math.abs(accounts.get(c.name).elo - user.elo) <= MATCH_RANGE)
      .sort((x, y) => Math.abs(accounts.get(x.name).elo - user.elo) - Math.abs(accounts.get(y.name).elo - user.elo));
    if (candidates.length) {
      const best = candidates[0];
      return startGame(best.open ? best.open.gameId : crypto.randomUUID(), best.name, me, best.open ? best.open.timeControl : DEFAULT_MINUTES);
    }
    removeFromMatchmaking(me);
    searchers.set(me, setTimeout(() => { searchers.delete(me); send(me, 'no_games_found', {}); }, SEARCH_TIMEOUT_MS));
  }));

  socket.on('cancel_matchmaking', authed(() => removeFromMatchmaking(user.username)));

  socket.on('move', authed((data) => {
    const game = playerGame(data);
    if (!game || game.over) return socket.emit('invalid_move', { gameId: data.gameId, reason: 'No active game' });
    const side = user.username === game.white ? 'w' : 'b';
    if (game.chess.turn() !== side) return socket.emit('invalid_move', { gameId: game.gameId, reason: 'Not your turn' });
    if (remaining(game, side) <= 0) return endGame(game, 'timeout', side === 'w' ? game.black : game.white, { timedOutPlayer: user.username });
    const uci = String(data.move || '');
    let move;
    try { move = game.chess.move({ from: uci.slice(0, 2), to: uci.slice(2, 4), promotion: uci[4] }); } catch (e) { move = null; }
    if (!move) return socket.emit('invalid_move', { gameId: game.gameId, reason: `Illegal move ${uci}` });
    const now = Date.now();
    game.clock[side] -= now - game.turnStartedAt;
    game.turnStartedAt = now;
    game.moves.push(uci);
    const other = side === 'w' ? 'b' : 'w';
    const moveData = { gameId: game.gameId, move: uci, from: move.from, to: move.to, fen: game.chess.fen(), turn: other === 'w' ? 'white' : 'black',
      player: user.username, playerTimeRemaining: Math.round(game.clock[side] / 1000), opponentTimeRemaining: Math.round(game.clock[other] / 1000), serverTimestamp: now };
    for (const name of [game.white, game.black]) send(name, 'move_made', moveData);
    if (game.chess.isCheckmate()) endGame(game, 'checkmate', user.username);
    else if (game.chess.isStalemate()) endGame(game, 'stalemate', null);
    else if (game.chess.isDraw()) endGame(game, 'draw', null);
  }));

  socket.on('chat', authed((data) => {
    const game = playerGame(data);
    if (!game) return socket.emit('error', { message: 'No such game' });
    const chat = { gameId: game.gameId, username: user.username, message: String(data.message || ''), timestamp: Date.now() };
    for (const name of [game.white, game.black]) send(name, 'chat', chat);
  }));

  socket.on('resign', authed((data) => {
    const game = playerGame(data);
    if (!game || game.over) return socket.emit('error', { message: 'No active game' });
    endGame(game, 'resignation', user.username === game.white ? game.black : game.white, { resignedPlayer: user.username });
  }));

  socket.on('request_game_sync', authed((data) => {
    const game = playerGame(data);
    if (!game) return socket.emit('error', { message: 'No such game' });
    socket.emit('game_state_sync', syncData(game, user.username));
  }));

  socket.on('reconnect_to_game', authed((data) => {
    const game = playerGame(data);
    if (!game) return socket.emit('error', { message: 'No such game' });
    user.socketId = socket.id;
    socket.emit('game_state_sync', syncData(game, user.username));
  }));

  socket.on('request_leaderboard', (data = {}) => {
    const limit = Number(data.limit) || 20, offset = Number(data.offset) || 0;
    const ranked = [...accounts.values()].sort((a, b) => b.elo - a.elo);
    const entries = ranked.slice(offset, offset + limit).map((a, i) => ({ rank: offset + i + 1, ...userInfo(a), isOnline: !!(a.socketId && io.sockets.sockets.has(a.socketId)) }));
    socket.emit('leaderboard_data', { entries, totalCount: ranked.length, offset, limit, requestId: data.requestId });
  });

  socket.on('heartbeat', (data = {}) => socket.emit('heartbeat_ack', { timestamp: data.timestamp, serverTimestamp: Date.now() }));

  socket.on('disconnect', () => { if (user) removeFromMatchmaking(user.username); });
});

// Clocks: each second both players hear the time left; a flag that falls ends the game.
setInterval(() => {
  for (const game of games.values()) {
    if (game.over) continue;
    const side = game.chess.turn();
    if (remaining(game, side) <= 0) {
      const loser = side === 'w' ? game.white : game.black;
      endGame(game, 'timeout', side === 'w' ? game.black : game.white, { timedOutPlayer: loser });
      continue;
    }
    const data = { gameId: game.gameId, player1Time: Math.round(remaining(game, 'w') / 1000), player2Time: Math.round(remaining(game, 'b') / 1000),
      currentPlayer: side === 'w' ? 1 : 2, serverTimestamp: Date.now() };
    for (const name of [game.white, game.black]) send(name, 'timer_update', data);
  }
}, 1000);

httpServer.listen(port, '127.0.0.1', () => console.log(`game server stand-in listening on ws://127.0.0.1:${port}`));
