/*
 * The board window for an online game: the same board as Window_Chess, with the local colour,
 * opponent and clocks taken from the OnlineGameSession. Moves go to the server through the
 * session's MakeMove, resignation through ResignGame, and the session calls OnBoardStateChanged
 * whenever a remote move, a timer update or the game's end arrives.
 */
using Verse;

namespace RimChess.Online
{
    public class Window_ChessOnline : Window_Chess
    {
        private readonly OnlineGameSession session;

        public Window_ChessOnline(OnlineGameSession session, Pawn pawn) : base(session, pawn)
        {
            this.session = session;
        }

        protected override bool LocalIsWhite => session.IsPlayerWhiteOnline;
        protected override string OpponentName => $"{session.RemoteOpponentName} ({session.RemoteOpponentElo})";
        protected override int LocalClockTicks => session.ServerPlayerTimeRemaining;
        protected override int OpponentClockTicks => session.ServerOpponentTimeRemaining;
        protected override bool HasClock => true;
        protected override void Resign() => session.ResignGame();
    }
}
