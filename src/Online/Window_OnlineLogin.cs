/*
 * Runs a two-step online sign-in dialog: the player first connects to a server by URL, then logs
 * in or registers an account. The window only sends requests through the NetworkManager singleton.
 * Results come back through four events it subscribes to in the constructor and unsubscribes from
 * in Close, and those handlers move the page and set the status text and busy flags. The
 * isConnecting and isAuthenticating flags grey out inputs while a request is in flight. A
 * successful login closes this window and opens the matchmaking window for the same pawn and
 * table.
 */
using System;
using UnityEngine;
using Verse;

namespace RimChess.Online
{
    public class Window_OnlineLogin : Window
    {
        /// <summary>
        /// Pawn and table are kept only to pass on to the matchmaking window opened after a
        /// successful login.
        /// </summary>
        private Pawn player;
        private Building_ChessTable chessTable;
        
        // Page management
        private enum LoginPage
        {
            ServerConnection,
            Authentication
        }
        
        /// <summary>
        /// Starts on the connection page. The constructor and OnConnectionChanged move it to
        /// Authentication whenever the manager reports a connection.
        /// </summary>
        private LoginPage currentPage = LoginPage.ServerConnection;

        // Form fields
        private string serverUrl = "";
        /// <summary>
        /// Filled into the URL field when the window opens; the player may overwrite it.
        /// </summary>
        private const string DEFAULT_SERVER_URL = "https://203.0.113.10:3030";
        private string username = "";
        private string password = "";
        private string confirmPassword = "";
        /// <summary>
        /// Switches the authentication page between login and registration. Only registration shows
        /// and checks the confirm field.
        /// </summary>
        private bool isRegistering = false;

        // Connection state
        private bool isConnecting = false;
        /// <summary>
        /// Busy flags are set before a request is sent and cleared by the network event handlers or
        /// the failure paths. While set, they disable inputs and buttons and block repeat requests.
        /// </summary>
        private bool isAuthenticating = false;

        // Real-time validation
        private string lastValidatedUrl = "";
        /// <summary>
        /// Holds the last URL passed to ValidateServerUrl and its result, so the per-frame
        /// validation calls reparse only when the text changes.
        /// </summary>
        private (bool isValid, string message) lastValidationResult = (false, "");

        // Status messages
        private string statusMessage = "";
        /// <summary>
        /// The status line under the current page has only two writers: ShowStatus and ClearStatus.
        /// </summary>
        private Color statusColor = Color.white;

        // Window size
        public override Vector2 InitialSize => new Vector2(500f, 700f);

        /// <summary>
        /// Debug logging helper.
        /// </summary>
        private void DebugLog(string message)
        {
            // Gated on the multiplayer-sync logging setting; a missing settings object counts as
            // off.
            if (RimChessMod.Settings?.logMultiplayerSync == true)
            {
                Log.Message($"RimChess [LoginWindow-DEBUG]: {message}");
            }
        }

        /// <summary>
        /// Enhanced connection debugging helper.
        /// </summary>
        private void DebugLogConnection(string message)
        {
            // Unlike DebugLog, this logs unconditionally, so connection attempts and URL parse
            // results always reach the log.
            Log.Message($"RimChess [CONNECTION-DEBUG]: {message}");
        }

        /// <summary>
        /// Subscribes to network events straight away so replies to requests made from this window
        /// reach it; Close removes the same four handlers. If the manager is already connected, the
        /// window opens on the authentication page. If NetworkManager.Instance is null, nothing is
        /// subscribed and the footer reports the manager as unavailable.
        /// </summary>
        public Window_OnlineLogin(Pawn pawn, Building_ChessTable table)
        {
            player = pawn;
            chessTable = table;
            
            // Pre-populate server URL
            serverUrl = DEFAULT_SERVER_URL;

            // Shows a close button and X, lets the window be resized and dragged, and blocks input
            // outside it while open.
            doCloseButton = true;
            doCloseX = true;
            resizeable = true;
            draggable = true;
            absorbInputAroundWindow = true;

            // Subscribe to network events
            if (NetworkManager.Instance != null)
            {
                // Subscribe to all events
                NetworkManager.Instance.OnConnectionChanged += OnConnectionChanged;
                NetworkManager.Instance.OnLoginSuccess += OnLoginSuccess;
                NetworkManager.Instance.OnLoginFailed += OnLoginFailed;
                NetworkManager.Instance.OnRegistrationResult += OnRegistrationResult;

                // Check if already connected
                if (NetworkManager.Instance.IsConnected)
                {
                    currentPage = LoginPage.Authentication;
                    ShowStatus("Connected to server", Color.green);
                }
            }

            // The null-conditional chain logs a missing pawn or name as unknown instead of
            // throwing.
            DebugLog($"Online login window opened for {pawn?.Name?.ToStringShort ?? "unknown"}");
        }

        /// <summary>
        /// Called every GUI frame. Header, tabs, active page, status line and connection footer are
        /// stacked in one vertical listing, so their order on screen is the order of these calls.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);

            // Header
            Text.Font = GameFont.Medium;
            listing.Label("RimChess Online");
            Text.Font = GameFont.Small;

            listing.Gap(15f);

            // Page indicator
            DrawPageIndicators(listing);

            listing.Gap(20f);

            // Draw current page
            if (currentPage == LoginPage.ServerConnection)
            {
                DrawServerConnectionPage(listing);
            }
            else if (currentPage == LoginPage.Authentication)
            {
                DrawAuthenticationPage(listing);
            }

            // Status message
            if (!string.IsNullOrEmpty(statusMessage))
            {
                // GUI.color and Text.Anchor are shared global state, so both are restored right
                // after the label; otherwise every widget drawn later would inherit the tint and
                // centring.
                GUI.color = statusColor;
                Rect statusRect = listing.GetRect(30f);
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(statusRect, statusMessage);
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = Color.white;
                listing.Gap(10f);
            }

            // Connection status footer
            DrawConnectionStatus(listing);

            listing.End();
        }

        /// <summary>
        /// Draws two tabs, each half the row width minus 5. For example, a 460-wide row gives each
        /// tab 225 pixels, and the second starts at x + 235.
        /// </summary>
        private void DrawPageIndicators(Listing_Standard listing)
        {
            Rect indicatorRect = listing.GetRect(30f);
            
            // Server Connection tab
            Rect serverTab = new Rect(indicatorRect.x, indicatorRect.y, indicatorRect.width / 2 - 5, indicatorRect.height);
            // The connection tab shows green when the manager reports a connection and yellow
            // otherwise; a null manager counts as not connected.
            Color serverTabColor = currentPage >= LoginPage.ServerConnection ? (NetworkManager.Instance?.IsConnected == true ? Color.green : Color.yellow) : Color.gray;
            GUI.color = serverTabColor;
            Widgets.DrawBoxSolid(serverTab, serverTabColor * 0.3f);
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(serverTab, "1. Connect to Server");
            
            // Authentication tab
            Rect authTab = new Rect(indicatorRect.x + indicatorRect.width / 2 + 5, indicatorRect.y, indicatorRect.width / 2 - 5, indicatorRect.height);
            // The login tab stays grey until the authentication page is shown. It then turns green
            // once the manager reports authentication, and is yellow before that.
            Color authTabColor = currentPage == LoginPage.Authentication ? (NetworkManager.Instance?.IsAuthenticated == true ? Color.green : Color.yellow) : Color.gray;
            GUI.color = authTabColor;
            Widgets.DrawBoxSolid(authTab, authTabColor * 0.3f);
            Widgets.Label(authTab, "2. Login/Register");
            
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the URL field, live validation feedback and the connect button. The button either
        /// starts TryConnect or, if a connection already exists, just moves to the login page.
        /// </summary>
        private void DrawServerConnectionPage(Listing_Standard listing)
        {
            Text.Font = GameFont.Medium;
            listing.Label("Step 1: Connect to Server");
            Text.Font = GameFont.Small;
            listing.Gap(10f);

            // Instructions
            GUI.color = Color.gray;
            listing.Label("Enter the server URL to connect to RimChess online:");
            listing.Label("Format: http://hostname:port or ws://hostname:port");
            GUI.color = Color.white;

            listing.Gap(8f);

            // Server URL
            listing.Label("Server URL:");
            Rect serverRect = listing.GetRect(25f);
            // The URL cannot be edited while a connect or login request is in flight.
            GUI.enabled = !isConnecting && !isAuthenticating;
            serverUrl = Widgets.TextField(serverRect, serverUrl);
            GUI.enabled = true;

            // Real-time server URL validation feedback
            listing.Gap(5f);
            // Feedback is hidden for an empty field, but whitespace-only text is still validated
            // and reported as empty.
            if (!string.IsNullOrEmpty(serverUrl))
            {
                // Runs every frame. ValidateServerUrl returns its cached result while the text is
                // unchanged, so the URL is not reparsed or relogged each frame.
                var validation = ValidateServerUrl(serverUrl);
                if (!validation.isValid)
                {
                    GUI.color = Color.red;
                    Rect urlErrorRect = listing.GetRect(20f);
                    Text.Font = GameFont.Tiny;
                    Widgets.Label(urlErrorRect, validation.message);
                    Text.Font = GameFont.Small;
                    GUI.color = Color.white;
                    listing.Gap(3f);
                }
                else
                {
                    GUI.color = Color.green;
                    Rect urlValidRect = listing.GetRect(20f);
                    Text.Font = GameFont.Tiny;
                    Widgets.Label(urlValidRect, "✓ Valid server URL format");
                    Text.Font = GameFont.Small;
                    GUI.color = Color.white;
                    listing.Gap(3f);
                }
            }

            listing.Gap(10f);

            // Connect Button
            Rect connectRect = listing.GetRect(35f);
            bool isCurrentlyConnected = NetworkManager.Instance?.IsConnected ?? false;
            // This second validation in the same frame is served from the cache filled by the call
            // above.
            var urlValidation = ValidateServerUrl(serverUrl);
            // The button is disabled while busy or while the URL is invalid, and this applies even
            // when already connected.
            GUI.enabled = !isConnecting && !isAuthenticating && urlValidation.isValid;

            string connectButtonText = isConnecting ? "Connecting..." : (isCurrentlyConnected ? "Connected ✓ - Go to Login" : "Connect to Server");
            if (Widgets.ButtonText(connectRect, connectButtonText))
            {
                // When already connected, pressing the button makes no second connection; it only
                // switches pages and clears any old status.
                if (isCurrentlyConnected)
                {
                    // If already connected, allow user to proceed to login
                    currentPage = LoginPage.Authentication;
                    ClearStatus();
                }
                else
                {
                    TryConnect();
                }
            }
            GUI.enabled = true;

            listing.Gap(15f);

            // Help text
            GUI.color = Color.cyan;
            listing.Label("💡 Tips:");
            listing.Label("• Default server is provided for testing");
            listing.Label("• You can host your own RimChess server");
            listing.Label("• Connection is required for online play");
            GUI.color = Color.white;
        }

        /// <summary>
        /// Guards against showing this page without a connection, for example after a disconnect;
        /// in that case it offers only a way back.
        /// </summary>
        private void DrawAuthenticationPage(Listing_Standard listing)
        {
            // Check if we're actually connected
            if (NetworkManager.Instance?.IsConnected != true)
            {
                Rect errorRect = listing.GetRect(30f);
                GUI.color = Color.yellow;
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(errorRect, "Please connect to a server first");
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = Color.white;
                
                listing.Gap(10f);
                Rect backRect = listing.GetRect(30f);
                if (Widgets.ButtonText(backRect, "← Back to Connection"))
                {
                    currentPage = LoginPage.ServerConnection;
                    ClearStatus();
                }
                // Returning here leaves the form undrawn, so Login or Create Account cannot be
                // pressed without a connection.
                return;
            }

            Text.Font = GameFont.Medium;
            listing.Label(isRegistering ? "Step 2: Create Account" : "Step 2: Login");
            Text.Font = GameFont.Small;
            listing.Gap(10f);

            // Username
            listing.Label("Username:");
            Rect usernameRect = listing.GetRect(25f);
            // This disabled state also covers the password and confirm fields until GUI.enabled is
            // reset further down.
            GUI.enabled = !isAuthenticating;
            username = Widgets.TextField(usernameRect, username);

            listing.Gap(5f);

            // Password
            listing.Label("Password:");
            Rect passwordRect = listing.GetRect(25f);
            password = Widgets.TextField(passwordRect, password);

            listing.Gap(5f);

            // Confirm Password (only for registration)
            if (isRegistering)
            {
                listing.Label("Confirm Password:");
                Rect confirmRect = listing.GetRect(25f);
                confirmPassword = Widgets.TextField(confirmRect, confirmPassword);

                listing.Gap(5f);

                // Password validation
                if (!string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(confirmPassword))
                {
                    // The match indicator appears only once both fields hold text, and the
                    // comparison is exact and case-sensitive.
                    bool passwordsMatch = password == confirmPassword;
                    GUI.color = passwordsMatch ? Color.green : Color.red;
                    Rect matchRect = listing.GetRect(20f);
                    Text.Font = GameFont.Tiny;
                    Widgets.Label(matchRect, passwordsMatch ? "✓ Passwords match" : "✗ Passwords don't match");
                    Text.Font = GameFont.Small;
                    GUI.color = Color.white;
                    listing.Gap(5f);
                }
            }

            GUI.enabled = true;

            listing.Gap(10f);

            // Action buttons
            Rect buttonRect = listing.GetRect(35f);
            // Splits the row into two equal buttons with a 10-pixel gap. A 400-wide row gives
            // buttons of 195 each, with the right one starting 205 from the left edge.
            Rect leftButton = new Rect(buttonRect.x, buttonRect.y, (buttonRect.width - 10f) / 2f, buttonRect.height);
            Rect rightButton = new Rect(buttonRect.x + leftButton.width + 10f, buttonRect.y, leftButton.width, buttonRect.height);

            bool canInteract = !isAuthenticating;

            if (isRegistering)
            {
                // Create Account is enabled only when the whole registration form passes
                // IsRegistrationFormValid.
                GUI.enabled = canInteract && IsRegistrationFormValid();
                if (Widgets.ButtonText(leftButton, isAuthenticating ? "Creating..." : "Create Account"))
                {
                    TryRegister();
                }

                GUI.enabled = canInteract;
                if (Widgets.ButtonText(rightButton, "Back to Login"))
                {
                    SwitchToLogin();
                }
            }
            else
            {
                // Login needs only a non-blank username and a non-empty password.
                GUI.enabled = canInteract && IsLoginFormValid();
                if (Widgets.ButtonText(leftButton, isAuthenticating ? "Logging in..." : "Login"))
                {
                    TryLogin();
                }

                GUI.enabled = canInteract;
                if (Widgets.ButtonText(rightButton, "Register"))
                {
                    SwitchToRegister();
                }
            }

            GUI.enabled = true;

            listing.Gap(10f);

            // Real-time validation feedback
            if (isRegistering && !string.IsNullOrEmpty(username) && username.Trim().Length < 3)
            {
                // Shown only in registration mode, for a non-empty username under three characters
                // after trimming. For example, " ab " trims to "ab" and triggers the message.
                GUI.color = Color.red;
                Rect validationRect = listing.GetRect(20f);
                Text.Font = GameFont.Tiny;
                Widgets.Label(validationRect, "Username must be at least 3 characters");
                Text.Font = GameFont.Small;
                GUI.color = Color.white;
            }

            listing.Gap(5f);

            // Back to connection button
            GUI.color = Color.gray;
            // Wipes the typed credentials and returns to login mode before going back. No
            // disconnect is requested here, so the existing connection stays open.
            Rect backConnectionRect = listing.GetRect(25f);
            if (Widgets.ButtonText(backConnectionRect, "← Back to Connection"))
            {
                currentPage = LoginPage.ServerConnection;
                ClearAuthenticationFields();
                ClearStatus();
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Validates server URL format by parsing it as a System.Uri.
        /// </summary>
        private (bool isValid, string message) ValidateServerUrl(string url)
        {
            // Return cached result if URL hasn't changed
            if (url == lastValidatedUrl && !string.IsNullOrEmpty(lastValidatedUrl))
            {
                // A cache hit needs a non-empty stored URL, so an empty string is always
                // revalidated.
                return lastValidationResult;
            }

            string previousUrl = lastValidatedUrl;
            // The key is stored before any early return, so each result below is remembered for
            // this exact text.
            lastValidatedUrl = url; // Update cache before validation

            // A null, empty or whitespace-only URL is rejected before any Uri parsing.
            if (string.IsNullOrEmpty(url?.Trim()))
            {
                lastValidationResult = (false, "URL cannot be empty");
                return lastValidationResult;
            }

            try
            {
                // Parses the trimmed text. A string without a scheme, such as a bare host name,
                // makes the Uri constructor throw and lands in the catch below.
                Uri uri = new Uri(url.Trim());
                if (uri.Scheme != "ws" && uri.Scheme != "wss" && uri.Scheme != "http" && uri.Scheme != "https")
                {
                    lastValidationResult = (false, "Protocol must be ws://, wss://, http://, or https://");
                    return lastValidationResult;
                }

                if (string.IsNullOrEmpty(uri.Host))
                {
                    lastValidationResult = (false, "Host cannot be empty");
                    return lastValidationResult;
                }

                if (uri.Port < 1 || uri.Port > 65535)
                {
                    lastValidationResult = (false, "Port must be between 1 and 65535");
                    return lastValidationResult;
                }

                // Log successful validation only for new URLs
                if (previousUrl != url)
                {
                    // Reached only when previousUrl differs, so a valid URL is logged once when
                    // first checked rather than every frame.
                    DebugLogConnection($"URL validation passed: {uri.Scheme}://{uri.Host}:{uri.Port}");
                }

                lastValidationResult = (true, "Valid URL format");
                return lastValidationResult;
            }
            catch (Exception ex)
            {
                DebugLogConnection($"URL validation failed: {ex.Message}");
                // The parser's exception message is shown to the player under the field.
                lastValidationResult = (false, $"Invalid URL format: {ex.Message}");
                return lastValidationResult;
            }
        }

        /// <summary>
        /// Draws a fixed 60-pixel footer; contracting it by 5 on each side leaves 50 pixels. That
        /// holds the server line plus the auth line, which is added only while connected.
        /// </summary>
        private void DrawConnectionStatus(Listing_Standard listing)
        {
            Rect statusRect = listing.GetRect(60f);
            Widgets.DrawBoxSolid(statusRect, new Color(0.2f, 0.2f, 0.2f, 0.5f));

            Rect innerRect = statusRect.ContractedBy(5f);
            Listing_Standard statusListing = new Listing_Standard();
            statusListing.Begin(innerRect);

            var networkManager = NetworkManager.Instance;
            if (networkManager != null)
            {
                // Connection status
                string connectionText = "Server: ";
                Color connectionColor = Color.white;

                if (networkManager.IsConnected)
                {
                    connectionText += "Connected ✓";
                    connectionColor = Color.green;
                }
                else
                {
                    connectionText += "Disconnected ✗";
                    connectionColor = Color.red;
                }

                GUI.color = connectionColor;
                statusListing.Label(connectionText);

                // Authentication status
                if (networkManager.IsConnected)
                {
                    string authText = "Auth: ";
                    Color authColor = Color.white;

                    // Logged-in needs both the authenticated flag and a CurrentUser, so reading
                    // Username never touches a null user.
                    if (networkManager.IsAuthenticated && networkManager.CurrentUser != null)
                    {
                        authText += $"Logged in as {networkManager.CurrentUser.Username} ✓";
                        authColor = Color.green;
                    }
                    else
                    {
                        authText += "Not authenticated ✗";
                        authColor = Color.yellow;
                    }

                    GUI.color = authColor;
                    statusListing.Label(authText);
                }

                GUI.color = Color.white;
            }
            else
            {
                GUI.color = Color.red;
                statusListing.Label("Network Manager not available");
                GUI.color = Color.white;
            }

            statusListing.End();
        }

        private bool IsLoginFormValid()
        {
            // The username must be non-blank after trimming. The password is checked untrimmed, so
            // a space-only password counts as filled.
            return !string.IsNullOrEmpty(username?.Trim()) &&
                   !string.IsNullOrEmpty(password);
        }

        private bool IsRegistrationFormValid()
        {
            // IsLoginFormValid runs first and short-circuits, so username is known to be non-null
            // before Trim is called here. Registration adds a non-empty matching confirmation and
            // at least three trimmed username characters.
            return IsLoginFormValid() &&
                   !string.IsNullOrEmpty(confirmPassword) &&
                   password == confirmPassword &&
                   username.Trim().Length >= 3;
        }

        /// <summary>
        /// Clears the confirmation, so it must be retyped if the player returns to registration.
        /// </summary>
        private void SwitchToLogin()
        {
            isRegistering = false;
            confirmPassword = "";
            ClearStatus();
            DebugLog("Switched to login mode");
        }

        /// <summary>
        /// Keeps the typed username and password so they carry over into the registration form.
        /// </summary>
        private void SwitchToRegister()
        {
            isRegistering = true;
            ClearStatus();
            DebugLog("Switched to register mode");
        }

        /// <summary>
        /// Declared async void so a button click can start it. The window keeps drawing while the
        /// connection is awaited, with isConnecting holding the button in its busy state.
        /// </summary>
        private async void TryConnect()
        {
            // Repeat calls during an attempt are ignored.
            if (isConnecting) return;

            var networkManager = NetworkManager.Instance;
            if (networkManager == null)
            {
                ShowStatus("Network manager not available", Color.red);
                DebugLogConnection("Network manager is null");
                return;
            }

            // Validate URL before attempting connection
            var validation = ValidateServerUrl(serverUrl);
            // Rechecks the URL here so no caller can connect with an invalid address; the failure
            // message becomes the status line.
            if (!validation.isValid)
            {
                ShowStatus(validation.message, Color.red);
                DebugLogConnection($"URL validation failed: {validation.message}");
                return;
            }

            isConnecting = true;
            // The trimmed text is what gets sent, matching what validation parsed.
            string targetUrl = serverUrl.Trim();
            ShowStatus($"Connecting to {targetUrl}...", Color.yellow);
            DebugLogConnection($"Starting connection attempt to: {targetUrl}");

            try
            {
                // Enhanced connection attempt with detailed logging
                Uri uri = new Uri(targetUrl);
                // The URL is parsed again only to log its parts; validation has already succeeded
                // on the same trimmed text.
                DebugLogConnection($"Parsed connection details - Protocol: {uri.Scheme}, Host: {uri.Host}, Port: {uri.Port}");
                
                // A false result counts as a plain failure; a thrown exception goes to the catch
                // below.
                bool success = await networkManager.ConnectToServer(targetUrl);
                if (success)
                {
                    // The page also moves here, as well as in OnConnectionChanged, so the switch
                    // happens whichever signal arrives.
                    currentPage = LoginPage.Authentication;
                    ShowStatus("Connected successfully! Proceed to login.", Color.green);
                    DebugLogConnection($"Successfully connected to {uri.Host}:{uri.Port}");
                }
                else
                {
                    ShowStatus("Failed to connect to server", Color.red);
                    DebugLogConnection($"Connection failed to {uri.Host}:{uri.Port} - no specific error");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Connection error: {ex}");
                ShowStatus("Connection error occurred", Color.red);
                DebugLogConnection($"Connection exception: {ex.Message}");
                DebugLogConnection($"Stack trace: {ex.StackTrace}");
            }
            finally
            {
                // Cleared whether the attempt succeeded, failed or threw, so the connect button
                // becomes usable again.
                isConnecting = false;
                DebugLogConnection("Connection attempt completed");
            }
        }

        /// <summary>
        /// Sends the login request without waiting for a reply. The outcome arrives through
        /// OnLoginSuccess or OnLoginFailed, which clear isAuthenticating.
        /// </summary>
        private void TryLogin()
        {
            if (isAuthenticating) return;

            var networkManager = NetworkManager.Instance;
            if (networkManager == null)
            {
                ShowStatus("Network manager not available", Color.red);
                DebugLog("Network manager is null during login attempt");
                return;
            }

            if (!networkManager.IsConnected)
            {
                ShowStatus("Not connected to server", Color.red);
                DebugLog("Not connected to server during login attempt");
                return;
            }

            isAuthenticating = true;
            ShowStatus("Authenticating...", Color.yellow);
            DebugLog($"Starting login attempt for user: {username}");

            try
            {
                // The username is trimmed before sending; the password is sent as typed.
                networkManager.LoginUser(username?.Trim(), password);
                DebugLog($"Login request sent for user: {username}");
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Login error: {ex}");
                ShowStatus("Login error occurred", Color.red);
                DebugLog($"Login exception: {ex.Message}");
                // The busy flag is cleared here only when the call throws synchronously. Otherwise
                // it stays set until an event handler or a connection change clears it.
                isAuthenticating = false;
            }
        }

        /// <summary>
        /// Follows the same steps as TryLogin, adding a form check before sending.
        /// </summary>
        private void TryRegister()
        {
            if (isAuthenticating) return;

            var networkManager = NetworkManager.Instance;
            if (networkManager == null)
            {
                ShowStatus("Network manager not available", Color.red);
                DebugLog("Network manager is null during registration attempt");
                return;
            }

            if (!networkManager.IsConnected)
            {
                ShowStatus("Not connected to server", Color.red);
                DebugLog("Not connected to server during registration attempt");
                return;
            }

            // Rechecks the whole form here instead of relying on the button's enabled state.
            if (!IsRegistrationFormValid())
            {
                ShowStatus("Please fill all fields correctly", Color.red);
                DebugLog("Registration form validation failed");
                return;
            }

            isAuthenticating = true;
            ShowStatus("Creating account...", Color.yellow);
            DebugLog($"Starting registration attempt for user: {username}");

            try
            {
                // The outcome comes back as a single string through OnRegistrationResult.
                networkManager.RegisterUser(username?.Trim(), password);
                DebugLog($"Registration request sent for user: {username}");
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Registration error: {ex}");
                ShowStatus("Registration error occurred", Color.red);
                DebugLog($"Registration exception: {ex.Message}");
                isAuthenticating = false;
            }
        }

        /// <summary>
        /// Also logs the text through DebugLog, so it reaches the log only when sync logging is on.
        /// </summary>
        private void ShowStatus(string message, Color color)
        {
            statusMessage = message;
            statusColor = color;
            DebugLog($"Status: {message}");
        }

        private void ClearStatus()
        {
            statusMessage = "";
            statusColor = Color.white;
        }

        /// <summary>
        /// Also leaves registration mode, so the next visit to the authentication page shows login.
        /// </summary>
        private void ClearAuthenticationFields()
        {
            username = "";
            password = "";
            confirmPassword = "";
            isRegistering = false;
        }

        /// <summary>
        /// On connect the page moves to login; on disconnect it returns to the URL page and wipes
        /// the typed credentials. Either way, both busy flags are cleared so the controls unlock.
        /// </summary>
        private void OnConnectionChanged(bool connected)
        {
            if (connected)
            {
                // Connection established, move to authentication page
                currentPage = LoginPage.Authentication;
                ShowStatus("Connected to server", Color.green);
                DebugLogConnection("Connection state changed: Connected");
            }
            else
            {
                // Connection lost, move back to server connection page
                currentPage = LoginPage.ServerConnection;
                ClearAuthenticationFields();
                ShowStatus("Disconnected from server", Color.red);
                DebugLogConnection("Connection state changed: Disconnected");
            }
            
            isConnecting = false;
            isAuthenticating = false;
        }

        private void OnLoginSuccess(UserInfo userInfo)
        {
            isAuthenticating = false;
            ShowStatus($"Login successful! Welcome {userInfo.Username}", Color.green);
            DebugLog($"Login successful for {userInfo.Username} (ELO: {userInfo.Elo})");

            // Close this window and open matchmaking
            Close();
            // Close runs first and unsubscribes this window's handlers before the matchmaking
            // window is added with the same pawn and table.
            Find.WindowStack.Add(new Window_OnlineMatchmaking(player, chessTable));
        }

        private void OnLoginFailed(string reason)
        {
            isAuthenticating = false;
            ShowStatus($"Login failed: {reason}", Color.red);
            DebugLog($"Login failed: {reason}");
        }

        private void OnRegistrationResult(string result)
        {
            isAuthenticating = false;

            // Success is detected only by the case-sensitive substring "successful" in the
            // returned text; anything else is shown in red as a failure.
            if (result.Contains("successful"))
            {
                ShowStatus(result, Color.green);
                // The form returns to login mode with username and password kept, so the player
                // can log in right away.
                SwitchToLogin(); // Switch back to login after successful registration
                DebugLog($"Registration successful: {result}");
            }
            else
            {
                ShowStatus(result, Color.red);
                DebugLog($"Registration failed: {result}");
            }
        }

        /// <summary>
        /// Removes the four handlers added in the constructor so the manager stops calling into
        /// this closed window. Removing a handler that was never added has no effect.
        /// </summary>
        public override void Close(bool doCloseSound = true)
        {
            // Unsubscribe from events
            if (NetworkManager.Instance != null)
            {
                NetworkManager.Instance.OnConnectionChanged -= OnConnectionChanged;
                NetworkManager.Instance.OnLoginSuccess -= OnLoginSuccess;
                NetworkManager.Instance.OnLoginFailed -= OnLoginFailed;
                NetworkManager.Instance.OnRegistrationResult -= OnRegistrationResult;
            }

            DebugLog("Login window closed");

            base.Close(doCloseSound);
        }
    }
}
