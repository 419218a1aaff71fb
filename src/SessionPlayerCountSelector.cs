/*
 * Lets the host pick how many characters a new campaign uses on the character-creation screen:
 * from 1 up to a configured cap of at most 5. It then reshapes the game's slot arrays to match
 * that count. Harmony prefixes freeze the creation screen's Update methods while the choice is
 * open and reject slot claims outside the chosen range. Reflection-found hooks on menu methods
 * mark a flow as load/resume or new campaign. Draw and HandleInput collect the count and hand it
 * to Main, or to ApplyLocal without one. All state is static: BeginSelection then
 * CompleteRootSetup run on each newly seen root, restoring full slot arrays and snapshotting them
 * before ApplyLayout shrinks them.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FTK_MultiMax_Rework
{
    public static class SessionPlayerCountSelector
    {
        /// <summary>
        /// Upper bound for any roster size, enforced in GetMaximumAllowed even when the config asks
        /// for more; HandleInput likewise only has shortcuts for counts 1 to 5.
        /// </summary>
        private const int HardMaximum = 5;
        public const string RoomPropertyKey = "mmrwRosterCount";

        /// <summary>
        /// Read-only view of _selectionConfirmed, which is true both after a count is chosen and
        /// during load/resume flows, where _selectedCount stays 0.
        /// </summary>
        public static bool IsSelectionConfirmed { get { return _selectionConfirmed; } }

        /// <summary>
        /// Creation root the current selection belongs to; a different root reaching Update or Draw
        /// restarts selection, and setting this to null forces that restart even for the same root.
        /// </summary>
        private static uiCharacterCreateRoot _activeRoot;
        /// <summary>
        /// Root whose create targets were last captured into the base fields; BeginSelection and
        /// ApplyLayout reuse _baseCreateTargets only when this matches the root at hand.
        /// </summary>
        private static uiCharacterCreateRoot _baseRoot;
        private static bool _selectionConfirmed;
        /// <summary>
        /// Confirmed roster size, or 0 while nothing is chosen and during load/resume, which
        /// ClaimSlotRpcPrefix treats as allow-all.
        /// </summary>
        private static int _selectedCount;
        /// <summary>
        /// Count received while no creation root was active; BeginSelection promotes it to
        /// _selectedCount for the next root it sees.
        /// </summary>
        private static int _pendingCount;
        /// <summary>
        /// Set when BeginSelection promotes a pending count, so CompleteRootSetup applies the
        /// layout only after it has snapshotted the full, unshrunk arrays.
        /// </summary>
        private static bool _applyPendingAfterRootSetup;

        /// <summary>
        /// Snapshots of the full slot arrays and their positions, taken before any shrinking, so
        /// each new session can bring every slot back before applying a smaller count.
        /// </summary>
        private static Transform[] _baseCreateTargets;
        private static Vector2[] _baseCreateAnchoredPositions;
        private static Transform[] _baseCameraTargets;
        private static SelectScreenCamera _baseCameraOwner;
        private static Vector3[] _baseCameraWorldPositions;
        /// <summary>
        /// Clone of the game's static quick-create slot array, replaced only by a longer array or
        /// one with more live components, so a shrunken array never becomes the base.
        /// </summary>
        private static Array _baseQuickCreateArray;
        /// <summary>
        /// _loadOrResumeFlow suppresses the picker entirely, and _newCampaignExplicitlyRequested
        /// overrides stale load state in DetectLoadOrResumeStateFromFlags; the two counters below
        /// only feed the registration log.
        /// </summary>
        private static bool _loadOrResumeFlow = false;
        private static bool _newCampaignExplicitlyRequested = false;
        private static int _loadFlowHooksInstalled = 0;
        private static int _newCampaignHooksInstalled = 0;

        /// <summary>
        /// Styles and 1x1 textures for the picker, built lazily by EnsureGuiStyles from inside Draw
        /// because they copy GUI.skin styles.
        /// </summary>
        private static bool _guiStylesInitialized;
        private static GUIStyle _selectorPanelStyle;
        private static GUIStyle _selectorFrameStyle;
        private static GUIStyle _titleStyle;
        private static GUIStyle _helpStyle;
        private static GUIStyle _waitingStyle;
        private static GUIStyle _playerButtonStyle;
        private static GUIStyle _playerNumberStyle;
        private static GUIStyle _playerCaptionStyle;
        private static Texture2D _panelTexture;
        private static Texture2D _panelFrameTexture;
        private static Texture2D _buttonFrameTexture;
        private static Texture2D _buttonTexture;
        private static Texture2D _buttonHoverTexture;
        private static Texture2D _buttonActiveTexture;

        /// <summary>
        /// Remembers the last rejected slot so the regular log line is written once per run of
        /// identical blocked claims; the sequence numbers ClaimSlotRPC calls in the debug log.
        /// NewCampaignFlowPrefix resets both.
        /// </summary>
        private static int _lastBlockedSlotLog = -1;
        private static int _claimSlotRpcSequence = 0;

        /// <summary>
        /// Each guard is optional: a method the game lacks is only logged, and the remaining guards
        /// and the campaign-flow hooks still install.
        /// </summary>
        public static void RegisterGuards(Harmony harmony)
        {
            PatchOptional(harmony, typeof(uiCharacterCreateRoot), "Update", "CharacterCreateRootUpdatePrefix");
            PatchOptional(harmony, typeof(uiQuickPlayerCreate), "Update", "QuickPlayerCreateUpdatePrefix");
            PatchOptional(harmony, typeof(uiStartGame), "Update", "StartGameUpdatePrefix");
            PatchOptional(harmony, typeof(uiStartGame), "ClaimSlotRPC", "ClaimSlotRpcPrefix");
            RegisterCampaignFlowHooks(harmony);
        }

        /// <summary>
        /// Scans every type in the game assembly for menu classes and patches methods whose names
        /// look like load/continue or new-game entry points. A name matching both tests gets only
        /// the load prefix, because that test runs first. For example, a method ContinueNewGame on
        /// a type uiMainMenu would be hooked as load/resume.
        /// </summary>
        private static void RegisterCampaignFlowHooks(Harmony harmony)
        {
            Type[] types;
            try
            {
                types = typeof(uiStartGame).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // GetTypes fails as a whole if any type cannot load; the exception's Types array
                // still lists the loadable ones, with nulls for the rest, which the loop below
                // skips.
                types = ex.Types;
            }
            catch (Exception)
            {
                // Any other failure leaves the scan empty, so no flow hooks install and load
                // detection falls back to the field scan in DetectLoadOrResumeStateFromFlags.
                types = new Type[0];
            }

            MethodInfo loadPrefix = AccessTools.Method(typeof(SessionPlayerCountSelector), "LoadOrResumeFlowPrefix");
            MethodInfo newPrefix = AccessTools.Method(typeof(SessionPlayerCountSelector), "NewCampaignFlowPrefix");

            for (int typeIndex = 0; typeIndex < types.Length; typeIndex++)
            {
                Type type = types[typeIndex];
                if (type == null || !IsCampaignFlowUiType(type))
                    continue;

                MethodInfo[] methods;
                try
                {
                    // DeclaredOnly keeps a base-class method from being matched again through
                    // every derived menu type.
                    methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch (Exception)
                {
                    continue;
                }

                for (int methodIndex = 0; methodIndex < methods.Length; methodIndex++)
                {
                    MethodInfo method = methods[methodIndex];
                    // Abstract methods have no body to patch, and open generic methods cannot be
                    // patched without concrete type arguments.
                    if (method == null || method.IsAbstract || method.ContainsGenericParameters)
                        continue;

                    string methodName = method.Name;
                    // A failed patch on one method is logged and the scan carries on with the next
                    // method.
                    try
                    {
                        if (IsLoadOrResumeEntryName(methodName))
                        {
                            harmony.Patch(method, new HarmonyMethod(loadPrefix));
                            _loadFlowHooksInstalled++;
                            Main.Log("Flexible player selector: load/resume flow hook installed on " + type.Name + "." + methodName);
                        }
                        else if (IsNewCampaignEntryName(methodName))
                        {
                            harmony.Patch(method, new HarmonyMethod(newPrefix));
                            _newCampaignHooksInstalled++;
                            Main.Log("Flexible player selector: new-campaign flow hook installed on " + type.Name + "." + methodName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Main.Log("Flexible player selector: could not hook campaign flow method " + type.Name + "." + methodName + ": " + ex.Message);
                    }
                }
            }

            Main.Log("Flexible player selector: campaign-flow hooks registered; load/resume=" + _loadFlowHooksInstalled + ", new-campaign=" + _newCampaignHooksInstalled + ".");
        }

        /// <summary>
        /// Decides by lower-cased type name: two exact names, or any name starting with ui that
        /// contains a menu-related word. A type named uiSaveSlotPopup would qualify; SaveManager
        /// would not, since it lacks the ui prefix.
        /// </summary>
        private static bool IsCampaignFlowUiType(Type type)
        {
            string lower = type.Name.ToLowerInvariant();
            if (lower == "mainscreen" || lower == "continuefsmmanager")
                return true;

            if (!lower.StartsWith("ui"))
                return false;

            return lower.Contains("start") || lower.Contains("main") || lower.Contains("save") ||
                   lower.Contains("load") || lower.Contains("continue") || lower.Contains("resume") ||
                   lower.Contains("newgame") || lower.Contains("campaign") || lower.Contains("popup");
        }

        /// <summary>
        /// Case-insensitive substring test. Continue or resume anywhere is enough, but load needs a
        /// qualifier so plain asset-loading names don't count. OnSelectSaveSlot matches through
        /// select plus save; LoadTextures does not match.
        /// </summary>
        private static bool IsLoadOrResumeEntryName(string methodName)
        {
            if (string.IsNullOrEmpty(methodName))
                return false;
            string lower = methodName.ToLowerInvariant();
            if (lower.Contains("continue") || lower.Contains("resume"))
                return true;
            return lower.Contains("loadgame") || lower.Contains("load_game") || lower.Contains("loadsave") ||
                   lower.Contains("load_save") || lower.Contains("loadrun") || lower.Contains("loadsession") ||
                   lower.Contains("loadslot") || (lower.Contains("select") && lower.Contains("save"));
        }

        /// <summary>
        /// Substring test for new-game entry names, consulted only after IsLoadOrResumeEntryName
        /// has rejected the name. OnStartNewGame matches through both startnew and newgame.
        /// </summary>
        private static bool IsNewCampaignEntryName(string methodName)
        {
            if (string.IsNullOrEmpty(methodName))
                return false;
            string lower = methodName.ToLowerInvariant();
            return lower.Contains("newgame") || lower.Contains("newcampaign") || lower.Contains("newrun") ||
                   lower.Contains("startnew") || lower.Contains("createnewgame") || lower.Contains("createcampaign");
        }

        /// <summary>
        /// Void prefix, so the hooked method always runs afterwards. Confirming with count 0 lets
        /// the Update guards pass and ClaimSlotRpcPrefix allow every slot, leaving the save's
        /// roster untouched. Harmony fills __originalMethod with the patched method for the log.
        /// </summary>
        public static void LoadOrResumeFlowPrefix(MethodBase __originalMethod)
        {
            _loadOrResumeFlow = true;
            _newCampaignExplicitlyRequested = false;
            _selectionConfirmed = true;
            _selectedCount = 0;
            _pendingCount = 0;
            _applyPendingAfterRootSetup = false;
            Main.Log("Flexible player selector: hiding roster choice for load/resume flow (" + MethodLabel(__originalMethod) + ").");
        }

        /// <summary>
        /// Returns to an unchosen state and drops any pending count from an earlier session.
        /// Clearing _activeRoot makes the next Update or Draw on a creation root run BeginSelection
        /// again, even for a root seen before.
        /// </summary>
        public static void NewCampaignFlowPrefix(MethodBase __originalMethod)
        {
            _loadOrResumeFlow = false;
            _newCampaignExplicitlyRequested = true;
            _selectionConfirmed = false;
            _selectedCount = 0;
            _pendingCount = 0;
            _applyPendingAfterRootSetup = false;
            _activeRoot = null;
            _claimSlotRpcSequence = 0;
            _lastBlockedSlotLog = -1;
            Main.Log("Flexible player selector: roster choice enabled for new campaign (" + MethodLabel(__originalMethod) + ").");
        }

        /// <summary>
        /// Formats Type.Method for log lines, with placeholders when the method or its declaring
        /// type is null.
        /// </summary>
        private static string MethodLabel(MethodBase method)
        {
            if (method == null)
                return "unknown method";
            return (method.DeclaringType == null ? "<unknown type>" : method.DeclaringType.Name) + "." + method.Name;
        }

        /// <summary>
        /// Returns whether the current flow loads a save. The hook flags decide first. Otherwise it
        /// looks up three game types by name, finds a live instance of each, and inspects fields
        /// whose names mention resume, continue, or load with a qualifier. A true bool counts as
        /// loading, as does an enum or string whose text mentions resume, continue, loadsave or
        /// loadsession.
        /// </summary>
        private static bool DetectLoadOrResumeStateFromFlags()
        {
            // A recognized new-campaign entry point wins over leftover stale state.
            if (_newCampaignExplicitlyRequested)
                return false;

            // Explicit load/resume hooks use this value even before those screens exist.
            if (_loadOrResumeFlow)
                return true;

            // Defensive fallback in case a relevant game method was not detected as an entry hook.
            string[] typeNames = new string[] { "MainScreen", "uiStartGame", "ContinueFSMManager" };
            for (int t = 0; t < typeNames.Length; t++)
            {
                // Types the game lacks are skipped; instance fields are skipped when no live
                // object exists, but static fields are still read.
                Type type = AccessTools.TypeByName(typeNames[t]);
                if (type == null)
                    continue;

                object instance = null;
                // FindObjectOfType returns only active objects, so instance fields on a disabled
                // menu are not inspected.
                try { instance = UnityEngine.Object.FindObjectOfType(type); }
                catch { }

                FieldInfo[] fields;
                try { fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static); }
                catch { continue; }

                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    string fieldName = field.Name.ToLowerInvariant();
                    bool looksLikeLoadState = fieldName.Contains("resume") || fieldName.Contains("continue") ||
                        (fieldName.Contains("load") && (fieldName.Contains("save") || fieldName.Contains("game") || fieldName.Contains("session") || fieldName.Contains("run") || fieldName.Contains("slot")));
                    if (!looksLikeLoadState)
                        continue;

                    if (!field.IsStatic && instance == null)
                        continue;

                    // A field that throws when read is ignored and the scan moves on. For example,
                    // a static bool isResumingGame set to true returns true here; set to false, it
                    // falls through to the next field.
                    try
                    {
                        object value = field.GetValue(field.IsStatic ? null : instance);
                        if (value is bool && (bool)value)
                            return true;

                        // Non-bool values count only when they are enums or strings, compared by
                        // their lower-cased ToString text; numbers and other objects are ignored.
                        if (value != null && (field.FieldType.IsEnum || value is string))
                        {
                            string text = value.ToString().ToLowerInvariant();
                            if (text.Contains("resume") || text.Contains("continue") || text.Contains("loadsave") ||
                                text.Contains("load_session") || text.Contains("loadsession"))
                            {
                                return true;
                            }
                        }
                    }
                    catch { }
                }
            }

            return false;
        }

        /// <summary>
        /// Patches targetType.targetName with the same-named prefix from this class when both
        /// methods are found; otherwise it only logs, so a missing game method disables that one
        /// guard without throwing.
        /// </summary>
        private static void PatchOptional(Harmony harmony, Type targetType, string targetName, string patchName)
        {
            try
            {
                MethodInfo original = AccessTools.Method(targetType, targetName);
                MethodInfo prefix = AccessTools.Method(typeof(SessionPlayerCountSelector), patchName);
                if (original == null || prefix == null)
                {
                    Main.Log("Flexible player selector: optional input guard not installed for " + targetType.FullName + "." + targetName + "; originalFound=" + (original != null));
                    return;
                }
                harmony.Patch(original, new HarmonyMethod(prefix));
                Main.Log("Flexible player selector: installed input guard on " + targetType.FullName + "." + targetName);
            }
            catch (Exception ex)
            {
                Main.Log("Flexible player selector: could not patch " + targetType.FullName + "." + targetName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony prefix for the creation root's Update: returning false skips the game's Update
        /// for that frame, so the screen stays frozen until a count is confirmed.
        /// </summary>
        public static bool CharacterCreateRootUpdatePrefix(uiCharacterCreateRoot __instance)
        {
            return AllowRootUpdate(__instance);
        }

        /// <summary>
        /// True only while a new-campaign choice is open on a creation root that is active in the
        /// hierarchy; a hidden or missing root never blocks other screens.
        /// </summary>
        private static bool IsWaitingForRosterChoice()
        {
            if (_loadOrResumeFlow)
                return false;

            uiCharacterCreateRoot root = _activeRoot;
            return !_selectionConfirmed && root != null && root.gameObject != null && root.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Returning false skips the quick-create Update, and the start-game Update below, while
        /// the choice is pending, so those screens take no input before a count exists.
        /// </summary>
        public static bool QuickPlayerCreateUpdatePrefix()
        {
            return !IsWaitingForRosterChoice();
        }

        public static bool StartGameUpdatePrefix()
        {
            return !IsWaitingForRosterChoice();
        }

        /// <summary>
        /// Harmony binds __0 to ClaimSlotRPC's first argument, treated as a zero-based slot. Claims
        /// pass when no count is confirmed, when the count is 0 during load/resume, or when the
        /// creation root is inactive. Otherwise only slots 0 to count-1 pass. With 3 chosen, slot 2
        /// runs and slot 3 is blocked; returning false skips the RPC body.
        /// </summary>
        public static bool ClaimSlotRpcPrefix(int __0)
        {
            if (!_selectionConfirmed || _selectedCount <= 0)
                return true;

            uiCharacterCreateRoot root = _activeRoot;
            bool creationActive = root != null && root.gameObject != null && root.gameObject.activeInHierarchy;

            // Only claims made after a count is confirmed are numbered; the early return above
            // doesn't advance the sequence.
            _claimSlotRpcSequence++;
            if (!creationActive)
            {
                Main.Log("Flexible player selector DEBUG: ClaimSlotRPC #" + _claimSlotRpcSequence + " slotArg=" + __0 + ", selected=" + _selectedCount + ", rootActive=false -> ALLOW (creation screen inactive)");
                return true;
            }

            if (__0 >= 0 && __0 < _selectedCount)
            {
                Main.Log("Flexible player selector DEBUG: ClaimSlotRPC #" + _claimSlotRpcSequence + " slotArg=" + __0 + ", selected=" + _selectedCount + ", rootActive=true -> ALLOW");
                return true;
            }

            Main.Log("Flexible player selector DEBUG: ClaimSlotRPC #" + _claimSlotRpcSequence + " slotArg=" + __0 + ", selected=" + _selectedCount + ", rootActive=true -> BLOCK");
            // The regular line is written only when the blocked slot differs from the previous
            // blocked one, so repeated claims for one slot log once; the debug line above still
            // logs each call.
            if (_lastBlockedSlotLog != __0)
            {
                _lastBlockedSlotLog = __0;
                Main.Log("Flexible player selector: ignored claim for slot " + __0 + " outside zero-based roster 0.." + (_selectedCount - 1));
            }
            return false;
        }

        /// <summary>
        /// Starts a new selection the first time a given root updates, then lets its Update run
        /// only once a count is confirmed; a null root passes straight through.
        /// </summary>
        private static bool AllowRootUpdate(uiCharacterCreateRoot root)
        {
            if (root == null)
                return true;

            // Order matters: BeginSelection restores the full arrays and may set
            // _applyPendingAfterRootSetup, which CompleteRootSetup consumes after taking its
            // snapshot.
            if (_activeRoot != root)
            {
                BeginSelection(root);
                CompleteRootSetup(root);
            }

            return _selectionConfirmed;
        }

        /// <summary>
        /// Binds the selection to root and sets its starting state. In load/resume it confirms with
        /// count 0 and restores the full arrays. Otherwise it raises the game limits to the allowed
        /// maximum and restores the previous session's slot arrays. It then either promotes a
        /// pending count or leaves the choice open.
        /// </summary>
        public static void BeginSelection(uiCharacterCreateRoot root)
        {
            if (root == null)
                return;

            _activeRoot = root;

            if (DetectLoadOrResumeStateFromFlags())
            {
                _loadOrResumeFlow = true;
                _selectedCount = 0;
                _selectionConfirmed = true;
                _pendingCount = 0;
                _applyPendingAfterRootSetup = false;
                RestoreQuickCreateArray();
                RestoreCameraTargetsIfValid();
                Main.Log("Flexible player selector: hidden because a saved campaign is loading/resuming; keeping the save's roster.");
                return;
            }

            int max = GetMaximumAllowed();
            // Raised to the maximum while choosing; ApplyGlobals later sets both to the chosen
            // count.
            GameFlowMC.gMaxPlayers = max;
            GameFlowMC.gMaxEnemies = max;

            // A count that arrived through ApplyLocal while no creation root was active.
            bool hasPending = _pendingCount > 0;

            // Before committing this character-creation screen to a smaller roster,
            // restore the full slot arrays from the previous session.
            RestoreQuickCreateArray();
            RestoreCameraTargetsIfValid();

            // Saved targets are reused only for this same root and only when they cover the
            // maximum; a different root keeps its own array, which CompleteRootSetup captures
            // next. With max 4 and five saved targets, all five come back, reactivated at their
            // captured positions.
            if (_baseRoot == root && _baseCreateTargets != null && _baseCreateTargets.Length >= max)
            {
                root.m_CreateUITargets = CopyTransforms(_baseCreateTargets, _baseCreateTargets.Length);
                SetTargetsActive(root.m_CreateUITargets, true);
                RestoreCreateTargetPositions(root);
            }

            // With a pending count the selection is confirmed at once and the picker never shows;
            // ClampCount keeps it within range, so a pending 7 with max 4 becomes 4.
            if (hasPending)
            {
                _selectedCount = ClampCount(_pendingCount);
                _selectionConfirmed = true;
                // The layout is applied once the root setup has captured its arrays.
                _applyPendingAfterRootSetup = true;
                _pendingCount = 0;
            }
            else
            {
                // No pending count: the picker stays open and the Update guards hold the screen
                // until one is chosen.
                _selectedCount = 0;
                _selectionConfirmed = false;
                _applyPendingAfterRootSetup = false;
            }
        }

        /// <summary>
        /// Second half of starting a session on root. It snapshots the arrays with a forced camera
        /// capture, then applies a promoted pending count. The flag is cleared before ApplyLocal,
        /// so that layout is applied once.
        /// </summary>
        public static void CompleteRootSetup(uiCharacterCreateRoot root)
        {
            if (root == null)
                return;

            // Capture this session's arrays before the roster layout repositions or hides slots.
            CaptureBaseArrays(root, true);

            // ApplyLocal re-checks load/resume and root activity; if the root has gone inactive,
            // the count returns to pending.
            if (_applyPendingAfterRootSetup && _selectedCount > 0)
            {
                int count = _selectedCount;
                _applyPendingAfterRootSetup = false;
                ApplyLocal(count);
            }
        }

        /// <summary>
        /// Per-frame keyboard path. The first check only logs Space presses on an active, confirmed
        /// creation screen. After that, keys 1 to 5 on the top row or keypad choose a count, but
        /// only while the choice is open and the local player may choose; at most one key is
        /// handled per call.
        /// </summary>
        public static void HandleInput()
        {
            if (!_loadOrResumeFlow && _selectionConfirmed && _selectedCount > 0 && _activeRoot != null && _activeRoot.gameObject != null && _activeRoot.gameObject.activeInHierarchy && Input.GetKeyDown(KeyCode.Space))
            {
                Main.Log("Flexible player selector DEBUG: Space key-down; selected=" + _selectedCount + ", activeCreateTargets=" + CountActiveCreateTargets(_activeRoot));
            }

            if (_loadOrResumeFlow || _selectionConfirmed || _activeRoot == null || !_activeRoot.gameObject.activeInHierarchy || !CanLocalPlayerChoose())
                return;

            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) { ChooseFromKeyboard(1); return; }
            if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) { ChooseFromKeyboard(2); return; }
            if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) { ChooseFromKeyboard(3); return; }
            if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4)) { ChooseFromKeyboard(4); return; }
            if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5)) { ChooseFromKeyboard(5); }
        }

        /// <summary>
        /// Keys above the allowed maximum are ignored rather than clamped, so with max 3 pressing 4
        /// or 5 does nothing. The count goes through Main when an instance exists, else straight to
        /// ApplyLocal.
        /// </summary>
        private static void ChooseFromKeyboard(int count)
        {
            if (count > GetMaximumAllowed())
                return;

            Main main = Main.Instance;
            if (main != null)
                main.ChooseSessionPlayerCount(count);
            else
                ApplyLocal(count);
        }

        /// <summary>
        /// Immediate-mode GUI for the picker. If the remembered root is gone or hidden, it looks
        /// for an active creation root and starts a selection on a new one. It returns when that
        /// already confirmed a count, through a pending count or load/resume. Otherwise it draws
        /// one button per allowed count, or a waiting message for players who may not choose.
        /// </summary>
        public static void Draw()
        {
            if (_loadOrResumeFlow || _selectionConfirmed)
                return;

            uiCharacterCreateRoot root = _activeRoot;
            if (root == null || root.gameObject == null || !root.gameObject.activeInHierarchy)
                root = UnityEngine.Object.FindObjectOfType(typeof(uiCharacterCreateRoot)) as uiCharacterCreateRoot;
            if (root == null || root.gameObject == null || !root.gameObject.activeInHierarchy)
                return;

            if (_activeRoot != root)
            {
                BeginSelection(root);
                CompleteRootSetup(root);
            }

            if (_selectionConfirmed)
                return;

            // Non-forced capture: create targets are re-captured every frame while the choice is
            // open, camera targets only if none usable are stored or the camera changed.
            CaptureBaseArrays(root, false);

            EnsureGuiStyles();

            int max = GetMaximumAllowed();
            float width = 550f;
            float height = 145f;
            // The 550x145 panel is centered horizontally and placed 3.5% down the screen, never
            // closer than 18 pixels to the top; at 1920x1080 that gives x = 685 and y = 37.8.
            float x = (Screen.width - width) * 0.5f;
            float y = Mathf.Max(18f, Screen.height * 0.035f);

            // Colors are restored in finally, so the early return for waiting players also leaves
            // the global GUI tint as it was.
            Color oldColor = GUI.color;
            Color oldBackgroundColor = GUI.backgroundColor;
            Color oldContentColor = GUI.contentColor;
            try
            {
                GUI.color = Color.white;
                GUI.backgroundColor = Color.white;
                GUI.contentColor = Color.white;

                GUI.DrawTexture(new Rect(x, y, width, height), _panelFrameTexture);
                GUI.DrawTexture(new Rect(x + 2f, y + 2f, width - 4f, height - 4f), _panelTexture);

                GUI.Label(new Rect(x + 12f, y + 7f, width - 24f, 29f), "CANTIDAD DE JUGADORES EN LA SESIÓN", _titleStyle);
                GUI.Label(new Rect(x + 12f, y + 35f, width - 24f, 22f), "Haz clic o usa una tecla del 1 al 5.", _helpStyle);

                GUI.DrawTexture(new Rect(x + 18f, y + 59f, width - 36f, 2f), _panelFrameTexture);
                GUI.DrawTexture(new Rect(x + 18f, y + 57f, 28f, 2f), _buttonFrameTexture);
                GUI.DrawTexture(new Rect(x + width - 46f, y + 61f, 28f, 2f), _buttonFrameTexture);

                if (!CanLocalPlayerChoose())
                {
                    GUI.Label(new Rect(x + 12f, y + 70f, width - 24f, 42f), "Esperando a que el anfitrión elija la cantidad…", _waitingStyle);
                    return;
                }

                float gap = 7f;
                // Buttons share the width left after 14-pixel side margins and 7-pixel gaps: with
                // max 5, (550 - 28 - 28) / 5 = 98.8 pixels each, with a stride of 105.8.
                float buttonWidth = (width - 28f - gap * (max - 1)) / max;
                for (int count = 1; count <= max; count++)
                {
                    Rect buttonRect = new Rect(x + 14f + (count - 1) * (buttonWidth + gap), y + 63f, buttonWidth, 67f);
                    GUI.DrawTexture(buttonRect, _buttonFrameTexture);
                    Rect innerButtonRect = new Rect(buttonRect.x + 2f, buttonRect.y + 2f, buttonRect.width - 4f, buttonRect.height - 4f);
                    // The button itself has no content; the number and caption are drawn as labels
                    // over it so they can use their own styles, and the click is acted on after
                    // they are drawn.
                    bool clicked = GUI.Button(innerButtonRect, GUIContent.none, _playerButtonStyle);

                    GUI.Label(new Rect(innerButtonRect.x + 2f, innerButtonRect.y + 4f, innerButtonRect.width - 4f, 29f), count.ToString(), _playerNumberStyle);
                    GUI.Label(new Rect(innerButtonRect.x + 2f, innerButtonRect.y + 32f, innerButtonRect.width - 4f, 24f), "PLAYERS", _playerCaptionStyle);

                    // Same hand-off as the keyboard path: Main when an instance exists, otherwise
                    // ApplyLocal.
                    if (clicked)
                    {
                        Main main = Main.Instance;
                        if (main != null)
                            main.ChooseSessionPlayerCount(count);
                        else
                            ApplyLocal(count);
                    }
                }
            }
            finally
            {
                GUI.color = oldColor;
                GUI.backgroundColor = oldBackgroundColor;
                GUI.contentColor = oldContentColor;
            }
        }

        /// <summary>
        /// Builds all textures and styles on the first call; the guard also rebuilds everything if
        /// one of the checked styles or the button frame texture has become null.
        /// </summary>
        private static void EnsureGuiStyles()
        {
            if (_guiStylesInitialized &&
                _selectorPanelStyle != null && _selectorFrameStyle != null && _playerButtonStyle != null &&
                _playerNumberStyle != null && _playerCaptionStyle != null && _buttonFrameTexture != null)
            {
                return;
            }

            _panelFrameTexture = CreateSolidTexture(new Color(0.12f, 0.83f, 0.96f, 1f));
            _buttonFrameTexture = CreateSolidTexture(new Color(0.5f, 0.96f, 1f, 1f));
            _panelTexture = CreateSolidTexture(new Color(0.157f, 0.494f, 0.663f, 1f));       // #287ea9
            _buttonTexture = CreateSolidTexture(new Color(0.094f, 0.408f, 0.557f, 1f));      // #18688e
            _buttonHoverTexture = CreateSolidTexture(new Color(0.220f, 0.780f, 0.900f, 1f)); // hover, same hue
            _buttonActiveTexture = CreateSolidTexture(new Color(0.047f, 0.300f, 0.420f, 1f));

            // Frame and panel styles use one texture in every state, so hover, press or focus
            // never changes their look.
            _selectorFrameStyle = new GUIStyle(GUI.skin.box);
            _selectorFrameStyle.normal.background = _panelFrameTexture;
            _selectorFrameStyle.hover.background = _panelFrameTexture;
            _selectorFrameStyle.active.background = _panelFrameTexture;
            _selectorFrameStyle.focused.background = _panelFrameTexture;
            _selectorFrameStyle.onNormal.background = _panelFrameTexture;
            _selectorFrameStyle.onHover.background = _panelFrameTexture;
            _selectorFrameStyle.onActive.background = _panelFrameTexture;
            _selectorFrameStyle.onFocused.background = _panelFrameTexture;
            _selectorFrameStyle.border = new RectOffset(1, 1, 1, 1);

            _selectorPanelStyle = new GUIStyle(GUI.skin.box);
            _selectorPanelStyle.normal.background = _panelTexture;
            _selectorPanelStyle.hover.background = _panelTexture;
            _selectorPanelStyle.active.background = _panelTexture;
            _selectorPanelStyle.focused.background = _panelTexture;
            _selectorPanelStyle.onNormal.background = _panelTexture;
            _selectorPanelStyle.onHover.background = _panelTexture;
            _selectorPanelStyle.onActive.background = _panelTexture;
            _selectorPanelStyle.onFocused.background = _panelTexture;
            _selectorPanelStyle.border = new RectOffset(2, 2, 2, 2);

            _titleStyle = new GUIStyle(GUI.skin.label);
            _titleStyle.fontSize = 16;
            _titleStyle.fontStyle = FontStyle.Bold;
            _titleStyle.alignment = TextAnchor.MiddleCenter;
            SetStyleTextColor(_titleStyle, new Color(0.83f, 0.98f, 1.00f, 1f));

            _helpStyle = new GUIStyle(GUI.skin.label);
            _helpStyle.fontSize = 12;
            _helpStyle.alignment = TextAnchor.MiddleCenter;
            SetStyleTextColor(_helpStyle, new Color(0.38f, 0.88f, 0.98f, 1f));

            _waitingStyle = new GUIStyle(GUI.skin.label);
            _waitingStyle.fontSize = 13;
            _waitingStyle.fontStyle = FontStyle.Bold;
            _waitingStyle.alignment = TextAnchor.MiddleCenter;
            SetStyleTextColor(_waitingStyle, new Color(0.80f, 0.98f, 1.00f, 1f));

            // Hover and focus share the lighter texture, pressed uses the darker one, and the
            // pressed text turns pure white.
            _playerButtonStyle = new GUIStyle(GUI.skin.button);
            _playerButtonStyle.normal.background = _buttonTexture;
            _playerButtonStyle.hover.background = _buttonHoverTexture;
            _playerButtonStyle.active.background = _buttonActiveTexture;
            _playerButtonStyle.focused.background = _buttonHoverTexture;
            _playerButtonStyle.onNormal.background = _buttonTexture;
            _playerButtonStyle.onHover.background = _buttonHoverTexture;
            _playerButtonStyle.onActive.background = _buttonActiveTexture;
            _playerButtonStyle.onFocused.background = _buttonHoverTexture;
            Color buttonLabelColor = new Color(0.92f, 0.99f, 1.00f, 1f);
            _playerButtonStyle.normal.textColor = buttonLabelColor;
            _playerButtonStyle.hover.textColor = buttonLabelColor;
            _playerButtonStyle.active.textColor = Color.white;
            _playerButtonStyle.focused.textColor = buttonLabelColor;
            _playerButtonStyle.onNormal.textColor = buttonLabelColor;
            _playerButtonStyle.onHover.textColor = buttonLabelColor;
            _playerButtonStyle.onActive.textColor = Color.white;
            _playerButtonStyle.onFocused.textColor = buttonLabelColor;
            _playerButtonStyle.fontSize = 14;
            _playerButtonStyle.fontStyle = FontStyle.Bold;
            _playerButtonStyle.alignment = TextAnchor.MiddleCenter;
            _playerButtonStyle.wordWrap = false;
            _playerButtonStyle.padding = new RectOffset(2, 2, 3, 3);

            _playerNumberStyle = new GUIStyle(GUI.skin.label);
            _playerNumberStyle.fontSize = 20;
            _playerNumberStyle.fontStyle = FontStyle.Bold;
            _playerNumberStyle.alignment = TextAnchor.MiddleCenter;
            _playerNumberStyle.padding = new RectOffset(0, 0, 0, 0);
            SetStyleTextColor(_playerNumberStyle, new Color(0.94f, 1.00f, 1.00f, 1f));

            _playerCaptionStyle = new GUIStyle(GUI.skin.label);
            _playerCaptionStyle.fontSize = 11;
            _playerCaptionStyle.fontStyle = FontStyle.Bold;
            _playerCaptionStyle.alignment = TextAnchor.MiddleCenter;
            _playerCaptionStyle.padding = new RectOffset(0, 0, 0, 0);
            SetStyleTextColor(_playerCaptionStyle, new Color(0.77f, 0.98f, 1.00f, 1f));

            _guiStylesInitialized = true;
        }

        /// <summary>
        /// Applies one text color to all eight normal and on-states, so the label keeps its color
        /// on hover, press or focus.
        /// </summary>
        private static void SetStyleTextColor(GUIStyle style, Color color)
        {
            if (style == null)
                return;
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        /// <summary>
        /// A 1x1 texture that GUI stretches over any rect; HideAndDontSave keeps it out of the
        /// hierarchy and scene saves and stops it being unloaded as an unused asset.
        /// </summary>
        private static Texture2D CreateSolidTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        /// <summary>
        /// Counts create targets active in the hierarchy; in this class it only feeds the Space
        /// debug log.
        /// </summary>
        private static int CountActiveCreateTargets(uiCharacterCreateRoot root)
        {
            if (root == null || root.m_CreateUITargets == null)
                return 0;

            int count = 0;
            for (int i = 0; i < root.m_CreateUITargets.Length; i++)
            {
                Transform target = root.m_CreateUITargets[i];
                if (target != null && target.gameObject != null && target.gameObject.activeInHierarchy)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Online, only the Photon master client may choose, and everyone else sees the waiting
        /// message; if reading the game state throws, choosing is allowed.
        /// </summary>
        private static bool CanLocalPlayerChoose()
        {
            try
            {
                // Single-player uses the host code path and must remain usable.
                // Online, the same local selector UI may be visible for every
                // participant, but the roster is host-authoritative.
                if (GameLogic.Instance == null || GameLogic.Instance.IsSinglePlayer())
                    return true;
                return PhotonNetwork.isMasterClient;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Commits a roster count. In a load/resume flow the count is discarded. Otherwise it is
        /// clamped to 1..max and confirmed, so ApplyLocal(0) with max 5 confirms 1. With an active
        /// root the globals, snapshot and layout are applied now; otherwise the count waits in
        /// _pendingCount.
        /// </summary>
        public static void ApplyLocal(int requestedCount)
        {
            if (_loadOrResumeFlow || DetectLoadOrResumeStateFromFlags())
            {
                _loadOrResumeFlow = true;
                _selectionConfirmed = true;
                _selectedCount = 0;
                _pendingCount = 0;
                _applyPendingAfterRootSetup = false;
                Main.Log("Flexible player selector: ignored roster-count update because this is a load/resume flow.");
                return;
            }

            int count = ClampCount(requestedCount);
            _selectedCount = count;
            _selectionConfirmed = true;

            uiCharacterCreateRoot root = _activeRoot;
            // The count is confirmed but kept as pending, so BeginSelection can apply it once a
            // creation root becomes active. Clearing the root makes that happen even when the
            // same hidden root is shown again.
            if (root == null || !root.gameObject.activeInHierarchy)
            {
                _pendingCount = count;
                _applyPendingAfterRootSetup = false;
                _activeRoot = null;
                Main.Log("Flexible player selector: received roster count " + count + " before character creation UI was active; will apply it when the screen opens.");
                return;
            }

            // Clearing the pending state keeps BeginSelection on a later root from applying this
            // count a second time.
            _pendingCount = 0;
            _applyPendingAfterRootSetup = false;
            ApplyGlobals(count);
            // The snapshot is taken before ApplyLayout hides or moves anything. Because the
            // selection is already confirmed, create targets are re-captured only if the root
            // changed or the stored copy is missing or shorter.
            CaptureBaseArrays(root, false);
            ApplyLayout(root, count);
            Main.Log("Flexible player selector: campaign roster set to " + count + " character(s).");
        }

        private static void ApplyGlobals(int count)
        {
            GameFlowMC.gMaxPlayers = count;
            GameFlowMC.gMaxEnemies = count;
        }

        /// <summary>
        /// Shows the first count create slots and spreads them evenly across anchored x from -550
        /// to 550 at y 129. It moves camera targets along the line between the first and last
        /// captured positions and hides extra quick-create slots. It works from the captured full
        /// arrays, so a later call with a larger count can bring hidden slots back.
        /// </summary>
        private static void ApplyLayout(uiCharacterCreateRoot root, int count)
        {
            if (root == null)
                return;

            ApplyGlobals(count);

            // Keep writes anchored to the most recently captured targets of this root.
            Transform[] createTargets = _baseRoot == root && _baseCreateTargets != null
                ? _baseCreateTargets
                : root.m_CreateUITargets;

            if (createTargets != null && createTargets.Length > 0)
            {
                // A fresh copy is assigned, so later writes to root.m_CreateUITargets leave the
                // stored base array unchanged.
                root.m_CreateUITargets = CopyTransforms(createTargets, createTargets.Length);
                for (int i = 0; i < root.m_CreateUITargets.Length; i++)
                {
                    Transform target = root.m_CreateUITargets[i];
                    if (target == null)
                        continue;

                    bool active = i < count;
                    target.gameObject.SetActive(active);
                    if (!active)
                        continue;

                    RectTransform rect = target.GetComponent<RectTransform>();
                    if (rect != null)
                    {
                        // Count 3 places the slots at x -550, 0 and 550; count 1 centers its
                        // single slot at 0.
                        float x = count == 1 ? 0f : Mathf.Lerp(-550f, 550f, i / (float)(count - 1));
                        rect.anchoredPosition = new Vector2(x, 129f);
                    }
                }
            }

            SelectScreenCamera camera = SelectScreenCamera.Instance;
            Transform[] cameraTargets = _baseCameraTargets;
            if (camera != null)
            {
                // Falls back to the camera's current targets when nothing usable was captured.
                if (cameraTargets == null || cameraTargets.Length == 0 || cameraTargets[0] == null)
                    cameraTargets = camera.m_PlayerTargets;
            }

            if (camera != null && cameraTargets != null && cameraTargets.Length > 0 && cameraTargets[0] != null)
            {
                camera.m_PlayerTargets = CopyTransforms(cameraTargets, cameraTargets.Length);
                SetTargetsActive(camera.m_PlayerTargets, true);

                // End points come from captured world positions rather than current ones, so
                // repeated layouts don't build on earlier moves; a current position is used only
                // where no captured value exists.
                Vector3 first = GetBaseCameraPosition(0, cameraTargets[0].position);
                Vector3 last = GetBaseCameraPosition(cameraTargets.Length - 1, cameraTargets[cameraTargets.Length - 1].position);
                Vector3 lastActive = first;
                for (int i = 0; i < camera.m_PlayerTargets.Length; i++)
                {
                    if (camera.m_PlayerTargets[i] == null)
                        continue;

                    Vector3 position;
                    if (i < count)
                    {
                        // With five targets and count 3, the first three sit at t = 0, 0.5 and 1
                        // between the end points, and targets 3 and 4 move onto the third; count 1
                        // puts the only target at the midpoint.
                        float t = count == 1 ? 0.5f : i / (float)(count - 1);
                        position = Vector3.Lerp(first, last, t);
                        lastActive = position;
                    }
                    else
                    {
                        // Collapse unselected positions onto the last active target.
                        position = lastActive;
                    }
                    camera.m_PlayerTargets[i].position = position;
                }
            }

            // Quick-create slots at or past count are deactivated, while Default_Classes is sized
            // to the maximum, not the chosen count.
            ResizeQuickCreateArray(count);
            uiQuickPlayerCreate.Default_Classes = new int[GetMaximumAllowed()];

            SceneDioramaPatches.ApplyCurrentPlayerCount();
        }

        /// <summary>
        /// Snapshots the full slot arrays, but only from sources holding at least the allowed
        /// maximum, so a shrunken array is never stored as a base. Create targets re-capture while
        /// the choice is open or when the root changes or grows. Camera targets re-capture when
        /// forced, on a new camera, or when the stored copy is shorter or unusable. The
        /// quick-create array re-captures when longer or richer.
        /// </summary>
        private static void CaptureBaseArrays(uiCharacterCreateRoot root, bool forceCameraCapture)
        {
            if (root == null)
                return;

            int maxNeeded = GetMaximumAllowed();

            // Capture a fresh per-session copy whenever the character-create root
            // provides one.
            if (root.m_CreateUITargets != null && root.m_CreateUITargets.Length >= maxNeeded)
            {
                if (!_selectionConfirmed || _baseRoot != root || _baseCreateTargets == null ||
                    _baseCreateTargets.Length < root.m_CreateUITargets.Length)
                {
                    _baseRoot = root;
                    _baseCreateTargets = CopyTransforms(root.m_CreateUITargets, root.m_CreateUITargets.Length);
                    _baseCreateAnchoredPositions = CaptureAnchoredPositions(_baseCreateTargets);
                }
            }

            SelectScreenCamera camera = SelectScreenCamera.Instance;
            if (camera != null && camera.m_PlayerTargets != null && camera.m_PlayerTargets.Length >= maxNeeded)
            {
                if (forceCameraCapture || _baseCameraOwner != camera || _baseCameraTargets == null ||
                    _baseCameraTargets.Length < camera.m_PlayerTargets.Length ||
                    _baseCameraTargets.Length == 0 || _baseCameraTargets[0] == null)
                {
                    _baseCameraOwner = camera;
                    _baseCameraTargets = CopyTransforms(camera.m_PlayerTargets, camera.m_PlayerTargets.Length);
                    _baseCameraWorldPositions = CaptureWorldPositions(_baseCameraTargets);
                }
            }

            try
            {
                FieldInfo arrayField = GetQuickCreateArrayField();
                Array current = arrayField == null ? null : arrayField.GetValue(null) as Array;
                if (current != null && current.Length >= maxNeeded)
                {
                    if (_baseQuickCreateArray == null || _baseQuickCreateArray.Length < current.Length ||
                        CountNonNull(current) > CountNonNull(_baseQuickCreateArray))
                    {
                        // Array.Clone is shallow: the stored copy shares the component references
                        // and only guards against the field being replaced.
                        _baseQuickCreateArray = (Array)current.Clone();
                    }
                }
            }
            catch (Exception ex)
            {
                Main.Log("Flexible player selector: could not capture quick-create slots: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a clone of the stored quick-create array back into the game's field and
        /// reactivates each component in it, undoing ResizeQuickCreateArray. Default_Classes is
        /// reset to a zeroed array of the maximum length even when nothing was stored.
        /// </summary>
        private static void RestoreQuickCreateArray()
        {
            try
            {
                FieldInfo arrayField = GetQuickCreateArrayField();
                if (arrayField != null && _baseQuickCreateArray != null)
                    arrayField.SetValue(null, (Array)_baseQuickCreateArray.Clone());

                if (_baseQuickCreateArray != null)
                {
                    for (int i = 0; i < _baseQuickCreateArray.Length; i++)
                    {
                        Component c = _baseQuickCreateArray.GetValue(i) as Component;
                        if (c != null)
                            c.gameObject.SetActive(true);
                    }
                }
                uiQuickPlayerCreate.Default_Classes = new int[GetMaximumAllowed()];
            }
            catch (Exception ex)
            {
                Main.Log("Flexible player selector: could not restore quick-create slots: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores the captured camera target array, reactivates the targets and moves each back
        /// to its captured world position; does nothing without a camera or a stored array with a
        /// non-null first entry.
        /// </summary>
        private static void RestoreCameraTargetsIfValid()
        {
            SelectScreenCamera camera = SelectScreenCamera.Instance;
            if (camera == null || _baseCameraTargets == null || _baseCameraTargets.Length == 0 || _baseCameraTargets[0] == null)
                return;

            camera.m_PlayerTargets = CopyTransforms(_baseCameraTargets, _baseCameraTargets.Length);
            SetTargetsActive(camera.m_PlayerTargets, true);
            if (_baseCameraWorldPositions != null)
            {
                int positionCount = Math.Min(camera.m_PlayerTargets.Length, _baseCameraWorldPositions.Length);
                for (int i = 0; i < positionCount; i++)
                {
                    if (camera.m_PlayerTargets[i] != null)
                        camera.m_PlayerTargets[i].position = _baseCameraWorldPositions[i];
                }
            }
        }

        /// <summary>
        /// Moves create targets back to their captured anchored positions over the shorter of the
        /// two arrays; null targets and those without a RectTransform are left alone.
        /// </summary>
        private static void RestoreCreateTargetPositions(uiCharacterCreateRoot root)
        {
            if (root == null || root.m_CreateUITargets == null || _baseCreateAnchoredPositions == null)
                return;

            int count = Math.Min(root.m_CreateUITargets.Length, _baseCreateAnchoredPositions.Length);
            for (int i = 0; i < count; i++)
            {
                if (root.m_CreateUITargets[i] == null)
                    continue;
                RectTransform rect = root.m_CreateUITargets[i].GetComponent<RectTransform>();
                if (rect != null)
                    rect.anchoredPosition = _baseCreateAnchoredPositions[i];
            }
        }

        /// <summary>
        /// Records anchored positions index by index; null targets or ones without a RectTransform
        /// store zero so indices stay aligned with the targets.
        /// </summary>
        private static Vector2[] CaptureAnchoredPositions(Transform[] targets)
        {
            if (targets == null)
                return new Vector2[0];
            Vector2[] values = new Vector2[targets.Length];
            for (int i = 0; i < targets.Length; i++)
            {
                RectTransform rect = targets[i] == null ? null : targets[i].GetComponent<RectTransform>();
                values[i] = rect == null ? Vector2.zero : rect.anchoredPosition;
            }
            return values;
        }

        /// <summary>
        /// World positions index by index; null targets store Vector3.zero to keep indices aligned
        /// with the target array.
        /// </summary>
        private static Vector3[] CaptureWorldPositions(Transform[] targets)
        {
            if (targets == null)
                return new Vector3[0];
            Vector3[] values = new Vector3[targets.Length];
            for (int i = 0; i < targets.Length; i++)
                values[i] = targets[i] == null ? Vector3.zero : targets[i].position;
            return values;
        }

        /// <summary>
        /// Captured world position for index, or fallback when no capture covers that index.
        /// </summary>
        private static Vector3 GetBaseCameraPosition(int index, Vector3 fallback)
        {
            if (_baseCameraWorldPositions != null && index >= 0 && index < _baseCameraWorldPositions.Length)
                return _baseCameraWorldPositions[index];
            return fallback;
        }

        /// <summary>
        /// Keeps the game's quick-create array at full length and only toggles visibility. It
        /// writes back a clone of whichever of the stored and current arrays is richer, then
        /// activates indices below count. Count 2 on a five-slot array leaves slots 0 and 1 active
        /// and hides slots 2 to 4.
        /// </summary>
        private static void ResizeQuickCreateArray(int count)
        {
            try
            {
                FieldInfo arrayField = GetQuickCreateArrayField();
                if (arrayField == null)
                    return;

                Array current = arrayField.GetValue(null) as Array;
                Array baseline = _baseQuickCreateArray;
                // The current array wins when nothing is stored or when it holds more live
                // components than the stored one.
                if (baseline == null || (current != null && CountNonNull(current) > CountNonNull(baseline)))
                    baseline = current;
                if (baseline == null)
                    return;

                // Never set arrayField to null; keep the full slot array and only hide extra slots.
                Array resized = (Array)baseline.Clone();
                arrayField.SetValue(null, resized);

                for (int i = 0; i < resized.Length; i++)
                {
                    Component component = resized.GetValue(i) as Component;
                    if (component != null)
                        component.gameObject.SetActive(i < count);
                }
                uiQuickPlayerCreate.Default_Classes = new int[GetMaximumAllowed()];
            }
            catch (Exception ex)
            {
                Main.Log("Flexible player selector: could not apply quick-create visibility: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up the private static field by name; a null result makes every caller do nothing
        /// with the array.
        /// </summary>
        private static FieldInfo GetQuickCreateArrayField()
        {
            return typeof(uiQuickPlayerCreate).GetField("guiQuickPlayerCreates", BindingFlags.Static | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Counts entries that are live Unity components; Unity's overloaded != on Component also
        /// treats destroyed components as null.
        /// </summary>
        private static int CountNonNull(Array array)
        {
            if (array == null)
                return 0;

            int count = 0;
            for (int i = 0; i < array.Length; i++)
            {
                if (array.GetValue(i) as Component != null)
                    count++;
            }
            return count;
        }

        private static void SetTargetsActive(Transform[] targets, bool active)
        {
            if (targets == null)
                return;

            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] != null)
                    targets[i].gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Returns a new array holding the first length entries, with length clamped to
        /// 0..source.Length; a null source gives an empty array. The Transforms themselves are
        /// shared.
        /// </summary>
        private static Transform[] CopyTransforms(Transform[] source, int length)
        {
            if (source == null)
                return new Transform[0];

            length = Math.Max(0, Math.Min(length, source.Length));
            Transform[] result = new Transform[length];
            Array.Copy(source, result, length);
            return result;
        }

        /// <summary>
        /// Configured maximum clamped to 1..5, or 5 when no config entry exists; a config of 8
        /// gives 5, and 0 or a negative value gives 1.
        /// </summary>
        private static int GetMaximumAllowed()
        {
            int configured = ConfigHandler.MaxPlayersConfig == null ? HardMaximum : ConfigHandler.MaxPlayersConfig.Value;
            return Math.Max(1, Math.Min(HardMaximum, configured));
        }

        /// <summary>
        /// Clamps a requested count to 1..GetMaximumAllowed(); with max 4, 0 becomes 1 and 9
        /// becomes 4.
        /// </summary>
        private static int ClampCount(int count)
        {
            return Math.Max(1, Math.Min(GetMaximumAllowed(), count));
        }
    }
}
