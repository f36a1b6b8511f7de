// Stand-in for the Unity engine (not Unity): a plain stand-in for the sign-in and leaderboard services. Accounts and scores live in memory for this run; nothing goes over a network.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Leaderboards.Exceptions;
using Unity.Services.Leaderboards.Models;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        /// <summary>
        /// Completes at once and sets Initialized directly, so Initializing is never seen here, and
        /// no options overload is offered. Unity's call sets up the services asynchronously.
        /// </summary>
        public static Task InitializeAsync()
        {
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }

    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}

namespace Unity.Services.Authentication
{
    using Unity.Services.Core;

    public sealed class PlayerInfo
    {
        public string Id { get; internal set; }

        public string Username { get; internal set; }
    }

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message) : base(errorCode, message)
        {
        }
    }

    public sealed class AuthenticationService
    {
        internal sealed class Account
        {
            public string id;
            public string username;
            public string password;
            public string name;
        }

        private const int InvalidParameters = 10007;
        private const int ClientInvalidUserState = 10000;
        private const int EntityExists = 10003;
        private const int WrongCredentials = 10004;

        private static readonly AuthenticationService TheService = new AuthenticationService();

        private readonly Dictionary<string, Account> _byUsername = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> _byId = new Dictionary<string, Account>();
        private Account _current;
        private string _sessionToken;

        public static AuthenticationService Instance
        {
            get { return TheService; }
        }

        public bool IsSignedIn
        {
            get { return _current != null; }
        }

        public string PlayerId
        {
            get { return _current?.id; }
        }

        public string PlayerName
        {
            get { return _current?.name; }
        }

        public PlayerInfo PlayerInfo
        {
            get { return _current == null ? null : new PlayerInfo { Id = _current.id, Username = _current.username }; }
        }

        public bool SessionTokenExists
        {
            get { return _sessionToken != null; }
        }

        internal Account StandInCurrent
        {
            get { return _current; }
        }

        // The display name an account has (null when none was set).
        internal void StandInFind(string playerId, out string name)
        {
            name = playerId != null && _byId.TryGetValue(playerId, out Account account) ? account.name : null;
        }

        public Task SignInAnonymouslyAsync()
        {
            if (_current != null)
            {
                return Fail(ClientInvalidUserState, "Invalid state for this operation. The player is already signing in or signed in.");
            }
            if (_sessionToken == null || !_byId.TryGetValue(_sessionToken, out Account account))
            {
                account = new Account { id = NewId() };
                _byId[account.id] = account;
            }
            SignedIn(account);
            return Task.CompletedTask;
        }

        public Task SignUpWithUsernamePasswordAsync(string username, string password)
        {
            if (_current != null)
            {
                return Fail(ClientInvalidUserState, "Invalid state for this operation. The player is already signing in or signed in.");
            }
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return Fail(InvalidParameters, "INVALID_PARAMETERS: username and password are required");
            }
            if (_byUsername.ContainsKey(username))
            {
                return Fail(EntityExists, "USERNAME_ALREADY_EXISTS: username already exists");
            }
            var account = new Account { id = NewId(), username = username, password = password };
            _byUsername[username] = account;
            _byId[account.id] = account;
            SignedIn(account);
            return Task.CompletedTask;
        }

        public Task SignInWithUsernamePasswordAsync(string username, string password)
        {
            if (_current != null)
            {
                return Fail(ClientInvalidUserState, "Invalid state for this operation. The player is already signing in or signed in.");
            }
            if (username == null || !_byUsername.TryGetValue(username, out Account account) || account.password != password)
            {
                return Fail(WrongCredentials, "WRONG_USERNAME_PASSWORD: Invalid username or password");
            }
            SignedIn(account);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the name exactly as given. Unity's service adds a hash and a four-digit suffix to
        /// the stored name and returns that.
        /// </summary>
        public Task<string> UpdatePlayerNameAsync(string playerName)
        {
            if (_current == null)
            {
                return Task.FromException<string>(new AuthenticationException(ClientInvalidUserState, "Invalid state for this operation. The player is not signed in."));
            }
            if (string.IsNullOrWhiteSpace(playerName))
            {
                return Task.FromException<string>(new RequestFailedException(InvalidParameters, "INVALID_PARAMETERS: the player name is empty"));
            }
            _current.name = playerName;
            return Task.FromResult(_current.name);
        }

        /// <summary>
        /// autoGenerate is ignored, so with no name set this returns null. Unity generates a random
        /// name when the flag is true.
        /// </summary>
        public Task<string> GetPlayerNameAsync(bool autoGenerate = true)
        {
            if (_current == null)
            {
                return Task.FromException<string>(new AuthenticationException(ClientInvalidUserState, "Invalid state for this operation. The player is not signed in."));
            }
            return Task.FromResult(_current.name);
        }

        public Task<PlayerInfo> GetPlayerInfoAsync()
        {
            if (_current == null)
            {
                return Task.FromException<PlayerInfo>(new AuthenticationException(ClientInvalidUserState, "Invalid state for this operation. The player is not signed in."));
            }
            return Task.FromResult(PlayerInfo);
        }

        public void SignOut(bool clearCredentials = false)
        {
            _current = null;
            if (clearCredentials)
            {
                _sessionToken = null;
            }
        }

        private void SignedIn(Account account)
        {
            _current = account;
            _sessionToken = account.id;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 28);
        }

        private static Task Fail(int code, string message)
        {
            return Task.FromException(new AuthenticationException(code, message));
        }
    }
}

namespace Unity.Services.Leaderboards.Models
{
    public sealed class LeaderboardEntry
    {
        public string PlayerId { get; internal set; }

        public string PlayerName { get; internal set; }

        // Zero-based place on the board.
        public int Rank { get; internal set; }

        public double Score { get; internal set; }
    }

    public sealed class LeaderboardScoresPage
    {
        public int Offset { get; internal set; }

        public int Limit { get; internal set; }

        public int Total { get; internal set; }

        public List<LeaderboardEntry> Results { get; internal set; }
    }
}

namespace Unity.Services.Leaderboards.Exceptions
{
    using Unity.Services.Core;

    public class LeaderboardsException : RequestFailedException
    {
        public LeaderboardsException(int errorCode, string message) : base(errorCode, message)
        {
        }
    }
}

namespace Unity.Services.Leaderboards
{
    public sealed class GetScoresOptions
    {
        public int? Offset { get; set; }

        public int? Limit { get; set; }
    }

    // Each board keeps a player's best score; higher ranks first, an earlier score first among equals.
    public sealed class LeaderboardsService
    {
        private sealed class Score
        {
            public string playerId;
            public double score;
            public long order;
        }

        private const int NotSignedIn = 21;
        private const int EntryNotFound = 26404;
        private const int DefaultLimit = 10;

        private static readonly LeaderboardsService TheService = new LeaderboardsService();

        private readonly Dictionary<string, List<Score>> _boards = new Dictionary<string, List<Score>>();
        private long _order;

        public static LeaderboardsService Instance
        {
            get { return TheService; }
        }

        /// <summary>
        /// Always keeps the higher score and ranks the highest first. Unity applies the update and
        /// sort settings configured for the board. An unknown board id is created here rather than
        /// failing.
        /// </summary>
        public Task<LeaderboardEntry> AddPlayerScoreAsync(string leaderboardId, double score)
        {
            var who = AuthenticationService.Instance.StandInCurrent;
            if (who == null)
            {
                return Task.FromException<LeaderboardEntry>(new LeaderboardsException(NotSignedIn, "The player is not signed in"));
            }
            if (!_boards.TryGetValue(leaderboardId, out List<Score> board))
            {
                board = new List<Score>();
                _boards[leaderboardId] = board;
            }
            Score mine = board.Find(s => s.playerId == who.id);
            if (mine == null)
            {
                board.Add(new Score { playerId = who.id, score = score, order = _order++ });
            }
            else if (score > mine.score)
            {
                mine.score = score;
                mine.order = _order++;
            }
            board.Sort(Ranked);
            return Task.FromResult(Entry(board, board.FindIndex(s => s.playerId == who.id)));
        }

        /// <summary>
        /// An unknown board id gives an empty page here, where Unity fails with a not-found error.
        /// </summary>
        public Task<LeaderboardScoresPage> GetScoresAsync(string leaderboardId, GetScoresOptions options = null)
        {
            if (AuthenticationService.Instance.StandInCurrent == null)
            {
                return Task.FromException<LeaderboardScoresPage>(new LeaderboardsException(NotSignedIn, "The player is not signed in"));
            }
            _boards.TryGetValue(leaderboardId, out List<Score> board);
            int offset = Math.Max(0, options?.Offset ?? 0);
            int limit = Math.Max(0, options?.Limit ?? DefaultLimit);
            var page = new LeaderboardScoresPage { Offset = offset, Limit = limit, Total = board?.Count ?? 0, Results = new List<LeaderboardEntry>() };
            if (board != null)
            {
                for (int i = offset; i < board.Count && i < offset + limit; i++)
                {
                    page.Results.Add(Entry(board, i));
                }
            }
            return Task.FromResult(page);
        }

        public Task<LeaderboardEntry> GetPlayerScoreAsync(string leaderboardId)
        {
            var who = AuthenticationService.Instance.StandInCurrent;
            if (who == null)
            {
                return Task.FromException<LeaderboardEntry>(new LeaderboardsException(NotSignedIn, "The player is not signed in"));
            }
            int i = -1;
            if (_boards.TryGetValue(leaderboardId, out List<Score> board))
            {
                i = board.FindIndex(s => s.playerId == who.id);
            }
            if (i < 0)
            {
                return Task.FromException<LeaderboardEntry>(new LeaderboardsException(EntryNotFound, "Leaderboard entry could not be found"));
            }
            return Task.FromResult(Entry(board, i));
        }

        private static int Ranked(Score a, Score b)
        {
            int byScore = b.score.CompareTo(a.score);
            return byScore != 0 ? byScore : a.order.CompareTo(b.order);
        }

        private static LeaderboardEntry Entry(List<Score> board, int rank)
        {
            Score s = board[rank];
            AuthenticationService.Instance.StandInFind(s.playerId, out string name);
            return new LeaderboardEntry { PlayerId = s.playerId, PlayerName = name ?? "", Rank = rank, Score = s.score };
        }
    }
}
