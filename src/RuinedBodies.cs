using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RuinedBodies
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("ExampleAuthor.sellbodies", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class RuinedBodiesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "chatgpt.ruinedbodies";
        public const string PluginName = "Ruined Bodies";
        public const string PluginVersion = "1.0.0";
        private const string RuinedDecisionMessage = PluginGuid + ".RuinedDecision.v1";
        private const float SweepIntervalSeconds = 2.0f;
        private const float MaintenanceIntervalSeconds = 0.5f;
        private const string RuinedPrefix = "Ruined ";
        private const string GutsVisualObjectName = "RuinedGutsPileVisual";
        private const string ZeroValueText = "Value: $0";
        private const int GutsPaletteSize = 512;
        private const int GutsPaletteRawSize = GutsPaletteSize * GutsPaletteSize * 4;

        internal static RuinedBodiesPlugin Instance { get; private set; }

        private Harmony _harmony;
        private ConfigEntry<int> _ruinedChancePercent;
        private ConfigEntry<bool> _replaceVisualWithGuts;
        private ConfigEntry<bool> _invertGutsColors;
        private ConfigEntry<string> _matchNameFragment;
        private ConfigEntry<string> _excludedNameFragments;
        private ConfigEntry<bool> _logAllGrabbableSpawns;
        private ConfigEntry<bool> _logBodyDecisions;
        private NetworkManager _registeredNetworkManager;
        private bool _messageHandlerRegistered;
        private bool _clientConnectedCallbackRegistered;
        private float _nextSweepTime;
        private Coroutine _maintenanceCoroutine;
        private float _nextNetworkRegistrationWarningTime;

        private readonly HashSet<ulong> _processedServerNetworkIds = new HashSet<ulong>();

        // Server/host authoritative bookkeeping and, on clients, the decisions received from the host.
        private readonly Dictionary<ulong, bool> _serverRuinedDecisions = new Dictionary<ulong, bool>();
        private readonly Dictionary<ulong, bool> _clientRuinedDecisions = new Dictionary<ulong, bool>();
        private readonly Dictionary<ulong, bool> _pendingClientDecisions = new Dictionary<ulong, bool>();

        // Original scan-node names are remembered so that 'Ruined' prefixes do not accumulate.
        private readonly Dictionary<ScanNodeProperties, string> _originalScanHeaders =
            new Dictionary<ScanNodeProperties, string>();

        private HashSet<string> _excludedFragments =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _bodyNameFragment = "body";

        // Generated meshes, materials and the texture are shared by every ruined body.
        private static Mesh _lowPolyChunkMesh;
        private static Mesh _gutsTubeMeshA;
        private static Mesh _gutsTubeMeshB;
        private static Material[] _gutsMaterials;
        private static Texture2D _gutsTexture;

        private void Awake()
        {
            Instance = this;

            _ruinedChancePercent = Config.Bind(
                PluginName,
                "RuinedChancePercent",
                80,
                new ConfigDescription(
                    "Percentage chance (0-100) that each detected monster body becomes ruined. " +
                    "Ruined bodies remain pick-up-able but have a scan name prefixed with 'Ruined' and a sale value of $0.",
                    new AcceptableValueRange<int>(0, 100)));

            _replaceVisualWithGuts = Config.Bind(
                "Visuals",
                "ReplaceRuinedBodyWithGutsPile",
                true,
                "When enabled, ruined bodies use a stylized low-poly guts-pile visual instead of the original body model. " +
                "Set false to keep the original body appearance.");

            _invertGutsColors = Config.Bind(
                "Visuals",
                "InvertGutsColors",
                false,
                "Invert colours on the Ruined Bodies texture only. Disabled by default for the original red/burgundy palette; enable to use the teal/green/blue palette.");

            ConfigEntry<bool> colourMigration = Config.Bind(
                "Migration",
                "InvertGutsColorsDefaultOffApplied",
                false,
                "Internal one-time migration marker; do not edit.");
            if (!colourMigration.Value)
            {
                // Reset the inversion setting to its default once.
                _invertGutsColors.Value = false;
                colourMigration.Value = true;
                Config.Save();
            }

            _matchNameFragment = Config.Bind(
                "Detection",
                "NameFragment",
                "body",
                "A spawned grabbable item is considered a monster body if its item name or GameObject name contains this text (case-insensitive).");

            _excludedNameFragments = Config.Bind(
                "Detection",
                "ExcludedNameFragments",
                "bodycam,body cam,body camera",
                "Comma-separated name fragments that should not be treated as monster bodies (for example, body cameras).");

            _logAllGrabbableSpawns = Config.Bind(
                "Diagnostics",
                "LogAllGrabbableSpawns",
                false,
                "Log every spawned networked grabbable item's names. Enable temporarily if some body items are not being detected; this can make the log noisy.");

            _logBodyDecisions = Config.Bind(
                "Diagnostics",
                "LogBodyDecisions",
                true,
                "Log each detected body's ruined roll and final state.");

            RefreshDetectionConfig();

            if (_replaceVisualWithGuts.Value)
            {
                EnsureGutsAssets();
            }

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            Logger.LogInfo(string.Format(
                "Loaded. All matched monster bodies remain pick-up-able. Host ruined chance: {0}%; guts-pile visual: {1}; invert texture colours: {2}.",
                _ruinedChancePercent.Value,
                _replaceVisualWithGuts.Value,
                _invertGutsColors.Value));
            Logger.LogInfo(
                "Performance: event-driven object processing is primary; network readiness maintenance runs every " +
                MaintenanceIntervalSeconds.ToString("0.##") + "s and the full spawned-object fallback sweep runs every " +
                SweepIntervalSeconds.ToString("0.##") + "s (no per-frame Update polling).");
            _maintenanceCoroutine = StartCoroutine(MaintenanceLoop());
        }

        private System.Collections.IEnumerator MaintenanceLoop()
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(MaintenanceIntervalSeconds);
            while (true)
            {
                EnsureNetworkHandlerRegistration();
                ApplyPendingClientDecisions();

                if (Time.unscaledTime >= _nextSweepTime)
                {
                    _nextSweepTime = Time.unscaledTime + SweepIntervalSeconds;
                    SweepSpawnedObjects();
                }

                yield return wait;
            }
        }

        private void OnDestroy()
        {
            if (_maintenanceCoroutine != null)
            {
                StopCoroutine(_maintenanceCoroutine);
                _maintenanceCoroutine = null;
            }

            CleanupNetworkHandlerRegistration();

            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void RefreshDetectionConfig()
        {
            _bodyNameFragment = string.IsNullOrWhiteSpace(_matchNameFragment.Value)
                ? "body"
                : _matchNameFragment.Value.Trim();
            _excludedFragments = new HashSet<string>(
                (_excludedNameFragments.Value ?? string.Empty)
                    .Split(',')
                    .Select(fragment => fragment.Trim())
                    .Where(fragment => fragment.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        internal void OnNetworkObjectSpawned(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned)
            {
                return;
            }

            EnsureNetworkHandlerRegistration();

            GrabbableObject item = GetGrabbableObject(networkObject);
            if (item == null)
            {
                return;
            }

            if (_logAllGrabbableSpawns.Value)
            {
                string itemName = item.itemProperties != null ? item.itemProperties.itemName : "<no item properties>";
                Logger.LogInfo(string.Format(
                    "[diagnostic] Grabbable spawn: object='{0}', item='{1}', networkId={2}",
                    networkObject.gameObject.name,
                    itemName,
                    networkObject.NetworkObjectId));
            }

            if (!LooksLikeMonsterBody(item))
            {
                return;
            }

            ulong networkId = networkObject.NetworkObjectId;
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null)
            {
                return;
            }

            // All detected bodies are explicitly pick-up-able. Even ruined bodies must remain grabbable so that loot can
            // be removed, incinerated, or sold as scrap.
            item.grabbable = true;

            if (manager.IsServer)
            {
                ProcessServerBody(networkObject, item);
                return;
            }

            // Apply a decision already received from the host.
            if (_clientRuinedDecisions.TryGetValue(networkId, out bool ruined))
            {
                ApplyDecisionToItem(item, networkId, ruined);
                _pendingClientDecisions.Remove(networkId);
                return;
            }

            if (_pendingClientDecisions.TryGetValue(networkId, out ruined))
            {
                TryApplyClientDecisionToSpawnedObject(networkId, ruined);
            }
        }

        private void ProcessServerBody(NetworkObject networkObject, GrabbableObject item)
        {
            if (networkObject == null || item == null)
            {
                return;
            }

            ulong networkId = networkObject.NetworkObjectId;
            item.grabbable = true;

            // Late joins and fallback sweeps must reuse the original roll rather than rerolling.
            if (_serverRuinedDecisions.TryGetValue(networkId, out bool existingDecision))
            {
                ApplyDecisionToItem(item, networkId, existingDecision);
                return;
            }

            if (!_processedServerNetworkIds.Add(networkId))
            {
                return;
            }

            float roll = UnityEngine.Random.Range(0f, 100f);
            bool ruined = roll < _ruinedChancePercent.Value;
            _serverRuinedDecisions[networkId] = ruined;

            ApplyDecisionToItem(item, networkId, ruined);

            if (_logBodyDecisions.Value)
            {
                string itemName = item.itemProperties != null ? item.itemProperties.itemName : "<no item properties>";
                string stateText = ruined ? "RUINED / VALUE $0" : "NORMAL BODY / ORIGINAL VALUE";
                Logger.LogInfo(string.Format(
                    "Body roll for '{0}' (object '{1}', network ID {2}): rolled {3:0.0}; ruined chance {4}%; {5}",
                    itemName,
                    networkObject.gameObject.name,
                    networkId,
                    roll,
                    _ruinedChancePercent.Value,
                    stateText));
            }

            // Tell connected clients the host's result.
            BroadcastRuinedDecision(networkId, ruined);
        }

        private GrabbableObject GetGrabbableObject(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                return null;
            }

            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            if (item == null)
            {
                item = networkObject.GetComponentInChildren<GrabbableObject>(true);
            }

            return item;
        }

        private bool LooksLikeMonsterBody(GrabbableObject item)
        {
            if (item == null)
            {
                return false;
            }

            string itemName = item.itemProperties != null ? item.itemProperties.itemName : string.Empty;
            string gameObjectName = item.gameObject != null ? item.gameObject.name : string.Empty;

            // Skip ragdoll objects that carry the generic 'Body' item name.
            if (string.Equals(itemName.Trim(), "Body", StringComparison.OrdinalIgnoreCase) &&
                gameObjectName.IndexOf("RagdollGrabbableObject", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            string candidateText = (itemName + " " + gameObjectName).ToLowerInvariant();

            foreach (string excluded in _excludedFragments)
            {
                if (candidateText.Contains(excluded.ToLowerInvariant()))
                {
                    return false;
                }
            }

            return candidateText.Contains(_bodyNameFragment.ToLowerInvariant());
        }

        private void ApplyDecisionToItem(GrabbableObject item, ulong networkId, bool isRuined)
        {
            if (item == null)
            {
                return;
            }

            // Keep every matched body available for pickup/distribution/sale regardless of its ruined state.
            item.grabbable = true;

            if (!isRuined)
            {
                return;
            }

            ApplyRuinedNameAndValue(item);

            if (_replaceVisualWithGuts.Value)
            {
                ReplaceOriginalVisualWithGutsPile(item);
            }
        }

        private void ApplyRuinedNameAndValue(GrabbableObject item)
        {
            if (item == null)
            {
                return;
            }

            // Ruined bodies have no monetary value for the ship, storage boxes, and sale screen.
            item.scrapValue = 0;

            // Update every scan node on the body and its children.
            ScanNodeProperties[] scanNodes = item.GetComponentsInChildren<ScanNodeProperties>(true);
            foreach (ScanNodeProperties scanNode in scanNodes)
            {
                if (scanNode == null)
                {
                    continue;
                }

                if (!_originalScanHeaders.TryGetValue(scanNode, out string baseHeader))
                {
                    baseHeader = scanNode.headerText;
                    if (string.IsNullOrWhiteSpace(baseHeader))
                    {
                        baseHeader = item.itemProperties != null ? item.itemProperties.itemName : "Monster Body";
                    }

                    baseHeader = RemoveRuinedPrefix(baseHeader);
                    _originalScanHeaders[scanNode] = baseHeader;
                }

                string ruinedHeader = RuinedPrefix + baseHeader;
                if (!string.Equals(scanNode.headerText, ruinedHeader, StringComparison.Ordinal))
                {
                    scanNode.headerText = ruinedHeader;
                }

                if (!string.Equals(scanNode.subText, ZeroValueText, StringComparison.Ordinal))
                {
                    scanNode.subText = ZeroValueText;
                }

                if (scanNode.scrapValue != 0)
                {
                    scanNode.scrapValue = 0;
                }
            }
        }

        private static string RemoveRuinedPrefix(string header)
        {
            if (string.IsNullOrWhiteSpace(header))
            {
                return "Monster Body";
            }

            string result = header.Trim();
            while (result.StartsWith(RuinedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(RuinedPrefix.Length).TrimStart();
            }

            return string.IsNullOrWhiteSpace(result) ? "Monster Body" : result;
        }

        internal void EnforceKnownRuinedItem(GrabbableObject item)
        {
            EnforceKnownRuinedVisual(item);
        }

        internal void EnforceKnownRuinedVisual(GrabbableObject item)
        {
            if (item == null || !IsKnownRuinedItem(item))
            {
                return;
            }

            ApplyRuinedNameAndValue(item);

            if (_replaceVisualWithGuts.Value)
            {
                ReplaceOriginalVisualWithGutsPile(item);
            }
        }

        internal bool IsKnownRuinedItem(GrabbableObject item)
        {
            NetworkObject networkObject = GetNetworkObject(item);
            if (networkObject == null)
            {
                return false;
            }

            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.IsServer)
            {
                return _serverRuinedDecisions.TryGetValue(networkObject.NetworkObjectId, out bool ruined) && ruined;
            }

            return _clientRuinedDecisions.TryGetValue(networkObject.NetworkObjectId, out bool clientRuined) &&
                   clientRuined;
        }

        private static NetworkObject GetNetworkObject(GrabbableObject item)
        {
            if (item == null)
            {
                return null;
            }

            NetworkObject networkObject = item.GetComponent<NetworkObject>();
            if (networkObject == null)
            {
                networkObject = item.GetComponentInParent<NetworkObject>();
            }
            if (networkObject == null)
            {
                networkObject = item.GetComponentInChildren<NetworkObject>(true);
            }

            return networkObject;
        }

        private void EnsureNetworkHandlerRegistration()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                // A shutdown normally drops these registrations. Clear stale references so the next session always
                // receives a fresh registration attempt.
                if (_registeredNetworkManager != null &&
                    (manager == null || manager != _registeredNetworkManager || !_registeredNetworkManager.IsListening))
                {
                    CleanupNetworkHandlerRegistration();
                }
                return;
            }

            if (manager == _registeredNetworkManager && _messageHandlerRegistered && _clientConnectedCallbackRegistered)
            {
                return;
            }

            if (_registeredNetworkManager != null && manager != _registeredNetworkManager)
            {
                CleanupNetworkHandlerRegistration();
            }
            else if (_registeredNetworkManager != null)
            {
                UnregisterNetworkCallbacksKeepingState();
            }

            _registeredNetworkManager = manager;

            try
            {
                manager.CustomMessagingManager.RegisterNamedMessageHandler(
                    RuinedDecisionMessage,
                    ReceiveRuinedDecision);
                _messageHandlerRegistered = true;

                // If a host already has bodies spawned when players join, replay every known server decision.
                manager.OnClientConnectedCallback += OnClientConnected;
                _clientConnectedCallbackRegistered = true;

                _nextNetworkRegistrationWarningTime = 0f;

                // Replay known decisions to clients that are already connected.
                if (manager.IsServer)
                {
                    foreach (ulong clientId in manager.ConnectedClientsIds)
                    {
                        if (clientId != manager.LocalClientId)
                        {
                            SendAllExistingDecisionsToClient(clientId);
                        }
                    }
                }

                Logger.LogInfo(string.Format(
                    "Ruined-body multiplayer sync registered (server/host={0}); host decisions and late-join replay are enabled.",
                    manager.IsServer));
            }
            catch (Exception ex)
            {
                UnregisterNetworkCallbacksKeepingState();
                if (Time.unscaledTime >= _nextNetworkRegistrationWarningTime)
                {
                    Logger.LogWarning("Could not register ruined-body synchronization yet; will retry in 5 seconds: " +
                                      ex.Message);
                    _nextNetworkRegistrationWarningTime = Time.unscaledTime + 5f;
                }
            }
        }

        private void UnregisterNetworkCallbacksKeepingState()
        {
            NetworkManager manager = _registeredNetworkManager;
            if (manager == null)
            {
                _clientConnectedCallbackRegistered = false;
                _messageHandlerRegistered = false;
                return;
            }

            if (_clientConnectedCallbackRegistered)
            {
                try
                {
                    manager.OnClientConnectedCallback -= OnClientConnected;
                }
                catch
                {
                    // The NetworkManager may already have been destroyed during scene/application shutdown.
                }
                _clientConnectedCallbackRegistered = false;
            }

            if (_messageHandlerRegistered)
            {
                try
                {
                    if (manager.IsListening)
                    {
                        manager.CustomMessagingManager.UnregisterNamedMessageHandler(RuinedDecisionMessage);
                    }
                }
                catch
                {
                    // The NetworkManager may already have been destroyed during shutdown.
                }
                _messageHandlerRegistered = false;
            }
        }

        private void CleanupNetworkHandlerRegistration()
        {
            UnregisterNetworkCallbacksKeepingState();
            _registeredNetworkManager = null;
            _processedServerNetworkIds.Clear();
            _serverRuinedDecisions.Clear();
            _clientRuinedDecisions.Clear();
            _pendingClientDecisions.Clear();
            _originalScanHeaders.Clear();
            _nextNetworkRegistrationWarningTime = 0f;
        }

        private void BroadcastRuinedDecision(ulong networkId, bool isRuined)
        {
            NetworkManager manager = _registeredNetworkManager ?? NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
            {
                return;
            }

            foreach (ulong clientId in manager.ConnectedClientsIds)
            {
                if (clientId == manager.LocalClientId)
                {
                    continue;
                }

                SendRuinedDecisionToClient(clientId, networkId, isRuined);
            }
        }

        private void SendAllExistingDecisionsToClient(ulong clientId)
        {
            NetworkManager manager = _registeredNetworkManager;
            if (manager == null || !manager.IsServer || manager.SpawnManager == null)
            {
                return;
            }

            KeyValuePair<ulong, bool>[] decisions = _serverRuinedDecisions.ToArray();
            foreach (KeyValuePair<ulong, bool> decision in decisions)
            {
                // Remove stale bookkeeping for despawned bodies before replaying remaining known states.
                if (!manager.SpawnManager.SpawnedObjects.ContainsKey(decision.Key))
                {
                    _serverRuinedDecisions.Remove(decision.Key);
                    _processedServerNetworkIds.Remove(decision.Key);
                    continue;
                }

                SendRuinedDecisionToClient(clientId, decision.Key, decision.Value);
            }
        }

        private void SendRuinedDecisionToClient(ulong clientId, ulong networkId, bool isRuined)
        {
            NetworkManager manager = _registeredNetworkManager ?? NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
            {
                return;
            }

            try
            {
                using FastBufferWriter writer = new FastBufferWriter(sizeof(ulong) + sizeof(bool), Allocator.Temp);
                writer.WriteValueSafe(ref networkId);
                writer.WriteValueSafe(ref isRuined);
                manager.CustomMessagingManager.SendNamedMessage(
                    RuinedDecisionMessage,
                    clientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(string.Format(
                    "Failed to sync ruined-body decision for network object {0} to client {1}: {2}",
                    networkId,
                    clientId,
                    ex.Message));
            }
        }

        private void ReceiveRuinedDecision(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager manager = _registeredNetworkManager;
            if (manager == null || manager.IsServer)
            {
                return;
            }

            // Accept only the host's authoritative state packets.
            if (senderClientId != NetworkManager.ServerClientId)
            {
                Logger.LogWarning(string.Format(
                    "Ignored ruined-body decision from non-host client {0}.",
                    senderClientId));
                return;
            }

            try
            {
                reader.ReadValueSafe(out ulong networkId);
                reader.ReadValueSafe(out bool isRuined);
                _clientRuinedDecisions[networkId] = isRuined;

                // Apply immediately when the object already exists, otherwise retain the state until NGO spawns it.
                if (!TryApplyClientDecisionToSpawnedObject(networkId, isRuined))
                {
                    _pendingClientDecisions[networkId] = isRuined;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to read a synchronized ruined-body decision: " + ex.Message);
            }
        }

        private bool TryApplyClientDecisionToSpawnedObject(ulong networkId, bool isRuined)
        {
            NetworkManager manager = _registeredNetworkManager ?? NetworkManager.Singleton;
            if (manager == null || manager.SpawnManager == null)
            {
                return false;
            }

            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(networkId, out NetworkObject networkObject) ||
                networkObject == null)
            {
                return false;
            }

            GrabbableObject item = GetGrabbableObject(networkObject);
            if (item == null)
            {
                return false;
            }

            ApplyDecisionToItem(item, networkId, isRuined);
            _pendingClientDecisions.Remove(networkId);
            return true;
        }

        private void ApplyPendingClientDecisions()
        {
            if (_pendingClientDecisions.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<ulong, bool> pending in _pendingClientDecisions.ToArray())
            {
                TryApplyClientDecisionToSpawnedObject(pending.Key, pending.Value);
            }
        }

        private void SweepSpawnedObjects()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.SpawnManager == null)
            {
                return;
            }

            if (manager.IsServer)
            {
                foreach (KeyValuePair<ulong, NetworkObject> pair in manager.SpawnManager.SpawnedObjects.ToArray())
                {
                    NetworkObject networkObject = pair.Value;
                    if (networkObject == null || !networkObject.IsSpawned)
                    {
                        continue;
                    }

                    GrabbableObject item = GetGrabbableObject(networkObject);
                    if (item == null || !LooksLikeMonsterBody(item))
                    {
                        continue;
                    }

                    if (!_serverRuinedDecisions.ContainsKey(pair.Key))
                    {
                        ProcessServerBody(networkObject, item);
                    }
                    else
                    {
                        ApplyDecisionToItem(item, pair.Key, _serverRuinedDecisions[pair.Key]);
                    }
                }

                // Drop stale server results for despawned objects so IDs can be rediscovered later if reused.
                foreach (ulong networkId in _serverRuinedDecisions.Keys.ToArray())
                {
                    if (!manager.SpawnManager.SpawnedObjects.ContainsKey(networkId))
                    {
                        _serverRuinedDecisions.Remove(networkId);
                        _processedServerNetworkIds.Remove(networkId);
                    }
                }

                return;
            }

            // Clients never decide on their own; they keep the host's cached decisions applied.
            foreach (KeyValuePair<ulong, NetworkObject> pair in manager.SpawnManager.SpawnedObjects.ToArray())
            {
                NetworkObject networkObject = pair.Value;
                if (networkObject == null || !networkObject.IsSpawned)
                {
                    continue;
                }

                GrabbableObject item = GetGrabbableObject(networkObject);
                if (item == null)
                {
                    continue;
                }

                if (_clientRuinedDecisions.TryGetValue(pair.Key, out bool knownClientDecision))
                {
                    item.grabbable = true;
                    ApplyDecisionToItem(item, pair.Key, knownClientDecision);
                }
                else if (LooksLikeMonsterBody(item))
                {
                    // Preserve the original body's pickup availability until/unless the host confirms otherwise.
                    item.grabbable = true;
                }
            }

            // Drop host results for despawned objects so a reused ID does not inherit them; pending ones await a spawn.
            foreach (ulong networkId in _clientRuinedDecisions.Keys.ToArray())
            {
                if (!manager.SpawnManager.SpawnedObjects.ContainsKey(networkId) &&
                    !_pendingClientDecisions.ContainsKey(networkId))
                {
                    _clientRuinedDecisions.Remove(networkId);
                }
            }
        }

        private void OnClientConnected(ulong clientId)
        {
            NetworkManager manager = _registeredNetworkManager;
            if (manager == null || !manager.IsServer || clientId == manager.LocalClientId)
            {
                return;
            }

            SendAllExistingDecisionsToClient(clientId);
        }

        private static Bounds CalculateLocalRendererBounds(
            Transform root,
            Renderer[] renderers,
            out bool foundAny)
        {
            Bounds localBounds = new Bounds(Vector3.zero, Vector3.zero);
            foundAny = false;

            if (root == null || renderers == null)
            {
                return localBounds;
            }

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                Bounds worldBounds = renderer.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 worldCorner = new Vector3(
                        (i & 1) == 0 ? worldBounds.min.x : worldBounds.max.x,
                        (i & 2) == 0 ? worldBounds.min.y : worldBounds.max.y,
                        (i & 4) == 0 ? worldBounds.min.z : worldBounds.max.z);

                    Vector3 localCorner = root.InverseTransformPoint(worldCorner);
                    if (!foundAny)
                    {
                        localBounds = new Bounds(localCorner, Vector3.zero);
                        foundAny = true;
                    }
                    else
                    {
                        localBounds.Encapsulate(localCorner);
                    }
                }
            }

            return localBounds;
        }

        private void ReplaceOriginalVisualWithGutsPile(GrabbableObject item)
        {
            if (item == null)
            {
                return;
            }

            // Meshes are generated in code; the 512x512 raw RGBA texture is an embedded resource of this DLL.
            EnsureGutsAssets();

            if (_gutsMaterials == null || _gutsMaterials.Length != 4 ||
                _lowPolyChunkMesh == null || _gutsTubeMeshA == null || _gutsTubeMeshB == null)
            {
                return;
            }

            Transform existing = item.transform.Find(GutsVisualObjectName);
            if (existing == null)
            {
                Renderer[] originalRenderers = item.GetComponentsInChildren<Renderer>(true);
                Bounds localBounds = CalculateLocalRendererBounds(item.transform, originalRenderers, out bool foundBounds);
                if (!foundBounds)
                {
                    localBounds = new Bounds(Vector3.zero, new Vector3(0.8f, 0.4f, 0.8f));
                }

                float sourceFootprint = Mathf.Max(localBounds.size.x, localBounds.size.z);
                if (sourceFootprint < 0.1f)
                {
                    sourceFootprint = 0.8f;
                }

                float radius = Mathf.Clamp(sourceFootprint * 0.86f, 0.45f, 1.8f);
                // A low, flattened pile.
                float height = Mathf.Clamp(radius * 0.34f, 0.16f, 0.55f);
                Vector3 localPosition = new Vector3(
                    localBounds.center.x,
                    localBounds.min.y + Mathf.Max(0.005f, localBounds.size.y * 0.015f),
                    localBounds.center.z);

                GameObject visualRoot = new GameObject(GutsVisualObjectName);
                existing = visualRoot.transform;
                existing.SetParent(item.transform, false);
                existing.localPosition = localPosition;
                existing.localRotation = Quaternion.identity;
                existing.localScale = new Vector3(radius, height, radius);

                AddGutsChunk(existing, "MeatLobe_Main", new Vector3(-0.02f, 0.31f, 0.01f), new Vector3(0.88f, 0.54f, 0.78f), _gutsMaterials[0]);
                AddGutsChunk(existing, "MeatLobe_Left", new Vector3(-0.25f, 0.26f, 0.08f), new Vector3(0.48f, 0.42f, 0.49f), _gutsMaterials[1]);
                AddGutsChunk(existing, "MeatLobe_Right", new Vector3(0.24f, 0.25f, -0.07f), new Vector3(0.48f, 0.40f, 0.52f), _gutsMaterials[0]);
                AddGutsChunk(existing, "MeatLobe_Back", new Vector3(0.02f, 0.27f, -0.23f), new Vector3(0.50f, 0.42f, 0.42f), _gutsMaterials[2]);
                AddGutsChunk(existing, "MeatLobe_Front", new Vector3(0.08f, 0.23f, 0.22f), new Vector3(0.46f, 0.33f, 0.38f), _gutsMaterials[3]);
                AddGutsChunk(existing, "MeatLobe_Small", new Vector3(-0.30f, 0.20f, -0.17f), new Vector3(0.31f, 0.30f, 0.29f), _gutsMaterials[2]);

                AddGutsTube(existing, "GutCoil_Left", _gutsTubeMeshA, _gutsMaterials[3], new Vector3(0f, 0f, 0f), new Vector3(0.88f, 0.88f, 0.88f));
                AddGutsTube(existing, "GutCoil_Right", _gutsTubeMeshB, _gutsMaterials[1], new Vector3(0.010f, 0.010f, 0.015f), new Vector3(0.78f, 0.84f, 0.78f));

                Logger.LogDebug("Created textured ruined-body visual for '" + item.gameObject.name + "'.");
            }

            if (!existing.gameObject.activeSelf)
            {
                existing.gameObject.SetActive(true);
            }

            // Preserve the root object so NGO ownership and GrabbableObject state remain intact. Hide the source body
            // model only after the replacement exists so a setup failure leaves the original body visible.
            Renderer[] allRenderers = item.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in allRenderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                bool isReplacement = renderer.transform == existing || renderer.transform.IsChildOf(existing);
                renderer.enabled = isReplacement;
            }
        }

        private static void AddGutsChunk(
            Transform parent,
            string name,
            Vector3 localPosition,
            Vector3 localScale,
            Material material)
        {
            GameObject chunk = new GameObject(name);
            Transform t = chunk.transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            t.localRotation = Quaternion.identity;
            t.localScale = localScale;

            MeshFilter filter = chunk.AddComponent<MeshFilter>();
            filter.sharedMesh = _lowPolyChunkMesh;
            MeshRenderer renderer = chunk.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
        }

        private static void AddGutsTube(
            Transform parent,
            string name,
            Mesh mesh,
            Material material,
            Vector3 localPosition,
            Vector3 localScale)
        {
            GameObject tube = new GameObject(name);
            Transform t = tube.transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            t.localRotation = Quaternion.identity;
            t.localScale = localScale;

            MeshFilter filter = tube.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = tube.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
        }

        private static void EnsureGutsAssets()
        {
            if (_lowPolyChunkMesh == null)
            {
                _lowPolyChunkMesh = BuildLowPolyChunkMesh();
            }

            if (_gutsTubeMeshA == null)
            {
                _gutsTubeMeshA = BuildTubeMesh(new[]
                {
                    new Vector3(-0.37f, 0.24f, -0.06f),
                    new Vector3(-0.36f, 0.42f, -0.22f),
                    new Vector3(-0.17f, 0.48f, -0.34f),
                    new Vector3(0.03f, 0.43f, -0.23f),
                    new Vector3(0.04f, 0.37f, -0.07f),
                    new Vector3(-0.15f, 0.34f, 0.02f),
                    new Vector3(-0.10f, 0.42f, 0.15f),
                    new Vector3(0.11f, 0.39f, 0.19f),
                    new Vector3(0.30f, 0.30f, 0.05f)
                }, 0.065f, 5);
            }

            if (_gutsTubeMeshB == null)
            {
                _gutsTubeMeshB = BuildTubeMesh(new[]
                {
                    new Vector3(-0.31f, 0.26f, 0.18f),
                    new Vector3(-0.22f, 0.36f, 0.29f),
                    new Vector3(-0.02f, 0.43f, 0.30f),
                    new Vector3(0.17f, 0.37f, 0.23f),
                    new Vector3(0.27f, 0.43f, 0.09f),
                    new Vector3(0.15f, 0.39f, -0.02f),
                    new Vector3(-0.02f, 0.35f, -0.14f),
                    new Vector3(-0.04f, 0.44f, -0.29f),
                    new Vector3(0.17f, 0.38f, -0.34f),
                    new Vector3(0.36f, 0.29f, -0.19f)
                }, 0.052f, 5);
            }

            if (_gutsTexture == null)
            {
                _gutsTexture = LoadGutsTexture();
            }

            if (_gutsMaterials == null || _gutsMaterials.Length != 4)
            {
                // HDRP is the most important path for Lethal Company. Other shaders remain as fallbacks.
                Shader shader = Shader.Find("HDRP/Lit");
                if (shader == null)
                {
                    shader = Shader.Find("HDRP/Unlit");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Universal Render Pipeline/Lit");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Standard");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Unlit/Texture");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }

                if (shader == null)
                {
                    Debug.LogWarning("Ruined Bodies could not find a supported shader for the optional guts-pile visual.");
                    return;
                }

                if (Instance != null)
                {
                    Instance.Logger.LogInfo("Guts-pile material using shader '" + shader.name + "' (HDRP shaders are preferred for Lethal Company).");
                }

                if (_gutsTexture != null)
                {
                    _gutsMaterials = new[]
                    {
                        CreateGutsMaterial(shader, new Color32(255, 255, 255, 255)),
                        CreateGutsMaterial(shader, new Color32(218, 218, 218, 255)),
                        CreateGutsMaterial(shader, new Color32(184, 184, 184, 255)),
                        CreateGutsMaterial(shader, new Color32(238, 238, 238, 255))
                    };
                }
                else
                {
                    _gutsMaterials = new[]
                    {
                        CreateFallbackGutsMaterial(shader, new Color32(0x6A, 0x27, 0x31, 0xFF)),
                        CreateFallbackGutsMaterial(shader, new Color32(0x94, 0x37, 0x3E, 0xFF)),
                        CreateFallbackGutsMaterial(shader, new Color32(0x4D, 0x1F, 0x27, 0xFF)),
                        CreateFallbackGutsMaterial(shader, new Color32(0xB7, 0x53, 0x5B, 0xFF))
                    };
                }
            }
        }

        private static Texture2D LoadGutsTexture()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("RuinedBodies.Assets.RuinedBodies_GutsPalette.rgba"))
                {
                    if (stream == null)
                    {
                        Debug.LogWarning(
                            "Ruined Bodies could not find embedded art asset 'RuinedBodies.Assets.RuinedBodies_GutsPalette.rgba'. The fallback flat-colour mesh will be used.");
                        return null;
                    }

                    byte[] bytes = new byte[GutsPaletteRawSize];
                    int totalRead = 0;
                    while (totalRead < bytes.Length)
                    {
                        int read = stream.Read(bytes, totalRead, bytes.Length - totalRead);
                        if (read <= 0)
                        {
                            break;
                        }
                        totalRead += read;
                    }

                    if (totalRead != GutsPaletteRawSize)
                    {
                        Debug.LogWarning(string.Format(
                            "Ruined Bodies art asset size was {0} bytes; expected {1}. The fallback mesh will be used.",
                            totalRead,
                            GutsPaletteRawSize));
                        return null;
                    }

                    bool invertColours = Instance != null && Instance._invertGutsColors != null &&
                                         Instance._invertGutsColors.Value;
                    if (invertColours)
                    {
                        for (int i = 0; i < bytes.Length; i += 4)
                        {
                            bytes[i + 0] = (byte)(255 - bytes[i + 0]);
                            bytes[i + 1] = (byte)(255 - bytes[i + 1]);
                            bytes[i + 2] = (byte)(255 - bytes[i + 2]);
                            // Keep alpha 255 for 'invert only' mode.
                        }
                    }

                    Texture2D texture = new Texture2D(GutsPaletteSize, GutsPaletteSize, TextureFormat.RGBA32, false);
                    texture.name = "RuinedBodies_GutsPalette";
                    texture.LoadRawTextureData(bytes);
                    texture.wrapMode = TextureWrapMode.Repeat;
                    texture.filterMode = FilterMode.Bilinear;
                    texture.anisoLevel = 4;
                    texture.Apply(false, true);

                    Debug.Log(string.Format(
                        "Ruined Bodies loaded embedded guts art texture ({0}x{0}); colour inversion: {1}.",
                        GutsPaletteSize,
                        invertColours));
                    return texture;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Ruined Bodies failed to load its embedded art texture; using flat-colour fallback: " +
                                 ex.Message);
                return null;
            }
        }

        private static Material CreateGutsMaterial(Shader shader, Color color)
        {
            Material material = new Material(shader);
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            material.color = color;

            if (_gutsTexture != null)
            {
                if (material.HasProperty("_BaseColorMap"))
                {
                    material.SetTexture("_BaseColorMap", _gutsTexture);
                }
                if (material.HasProperty("_MainTex"))
                {
                    material.SetTexture("_MainTex", _gutsTexture);
                }
                material.mainTexture = _gutsTexture;
            }

            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.12f);
            }
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.12f);
            }
            return material;
        }

        private static Material CreateFallbackGutsMaterial(Shader shader, Color32 baseColour)
        {
            Color32 displayColour = baseColour;
            if (Instance != null && Instance._invertGutsColors != null && Instance._invertGutsColors.Value)
            {
                displayColour = new Color32(
                    (byte)(255 - displayColour.r),
                    (byte)(255 - displayColour.g),
                    (byte)(255 - displayColour.b),
                    displayColour.a);
            }

            return CreateGutsMaterial(shader, displayColour);
        }

        private static Vector2 CalculateSphericalUv(Vector3 vertex)
        {
            Vector3 normal = vertex.normalized;
            float u = 0.5f + (Mathf.Atan2(normal.z, normal.x) / (Mathf.PI * 2f));
            float v = 0.5f - (Mathf.Asin(Mathf.Clamp(normal.y, -1f, 1f)) / Mathf.PI);
            return new Vector2(u, v);
        }

        private static Mesh BuildLowPolyChunkMesh()
        {
            // Build triangle-by-triangle with unshared vertices so every face is flat-shaded.
            float phi = (1f + Mathf.Sqrt(5f)) / 2f;
            Vector3[] vertices = new[]
            {
                new Vector3(-1, phi, 0), new Vector3(1, phi, 0), new Vector3(-1, -phi, 0), new Vector3(1, -phi, 0),
                new Vector3(0, -1, phi), new Vector3(0, 1, phi), new Vector3(0, -1, -phi), new Vector3(0, 1, -phi),
                new Vector3(phi, 0, -1), new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1)
            };

            int[] indices =
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1
            };

            Vector3[] meshVertices = new Vector3[indices.Length];
            Vector2[] meshUv = new Vector2[indices.Length];
            int[] meshTriangles = new int[indices.Length];
            for (int i = 0; i < indices.Length; i += 3)
            {
                Vector3 va = vertices[indices[i]].normalized * 0.5f;
                Vector3 vb = vertices[indices[i + 1]].normalized * 0.5f;
                Vector3 vc = vertices[indices[i + 2]].normalized * 0.5f;

                meshVertices[i] = va;
                meshVertices[i + 1] = vb;
                meshVertices[i + 2] = vc;

                Vector2 ua = CalculateSphericalUv(va);
                Vector2 ub = CalculateSphericalUv(vb);
                Vector2 uc = CalculateSphericalUv(vc);

                // Keep UVs continuous for faces that straddle the sphere seam.
                float minU = Mathf.Min(ua.x, Mathf.Min(ub.x, uc.x));
                float maxU = Mathf.Max(ua.x, Mathf.Max(ub.x, uc.x));
                if (maxU - minU > 0.5f)
                {
                    if (ua.x < 0.5f)
                    {
                        ua.x += 1f;
                    }
                    if (ub.x < 0.5f)
                    {
                        ub.x += 1f;
                    }
                    if (uc.x < 0.5f)
                    {
                        uc.x += 1f;
                    }
                }

                meshUv[i] = ua;
                meshUv[i + 1] = ub;
                meshUv[i + 2] = uc;
                meshTriangles[i] = i;
                meshTriangles[i + 1] = i + 1;
                meshTriangles[i + 2] = i + 2;
            }

            Mesh mesh = new Mesh();
            mesh.name = "RuinedBodies_LowPolyFleshChunk";
            mesh.vertices = meshVertices;
            mesh.uv = meshUv;
            mesh.triangles = meshTriangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh BuildTubeMesh(Vector3[] controlPoints, float radius, int radialSegments)
        {
            if (controlPoints == null || controlPoints.Length < 2)
            {
                Mesh emptyMesh = new Mesh();
                emptyMesh.name = "RuinedBodies_EmptyGutTube";
                return emptyMesh;
            }

            // Smooth the coarse path with a small Catmull-Rom sample count. Resolution remains low for weak machines.
            int smoothingSubdivisions = 5;
            int pathPointCount = (controlPoints.Length - 1) * smoothingSubdivisions + 1;
            Vector3[] path = new Vector3[pathPointCount];

            for (int i = 0; i < pathPointCount; i++)
            {
                float globalT = i / (float)(pathPointCount - 1) * (controlPoints.Length - 1);
                int segment = Mathf.Min(Mathf.FloorToInt(globalT), controlPoints.Length - 2);
                float t = globalT - segment;

                Vector3 p0 = controlPoints[Mathf.Max(0, segment - 1)];
                Vector3 p1 = controlPoints[segment];
                Vector3 p2 = controlPoints[segment + 1];
                Vector3 p3 = controlPoints[Mathf.Min(controlPoints.Length - 1, segment + 2)];

                float t2 = t * t;
                float t3 = t2 * t;
                path[i] = 0.5f * (
                    2f * p1 +
                    (-p0 + p2) * t +
                    (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                    (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
            }

            Vector3[] vertices = new Vector3[pathPointCount * radialSegments];
            int[] triangles = new int[(pathPointCount - 1) * radialSegments * 6];
            Vector2[] uv = new Vector2[vertices.Length];

            for (int pathIndex = 0; pathIndex < pathPointCount; pathIndex++)
            {
                Vector3 tangent;
                if (pathIndex == 0)
                {
                    tangent = path[1] - path[0];
                }
                else if (pathIndex == pathPointCount - 1)
                {
                    tangent = path[pathIndex] - path[pathIndex - 1];
                }
                else
                {
                    tangent = path[pathIndex + 1] - path[pathIndex - 1];
                }

                tangent = tangent.sqrMagnitude < 0.0001f ? Vector3.forward : tangent.normalized;
                Vector3 first = Vector3.Cross(tangent, Vector3.up);
                if (first.sqrMagnitude < 0.0001f)
                {
                    first = Vector3.Cross(tangent, Vector3.right);
                }
                first.Normalize();
                Vector3 second = Vector3.Cross(tangent, first).normalized;

                for (int radialIndex = 0; radialIndex < radialSegments; radialIndex++)
                {
                    float angle = radialIndex / (float)radialSegments * Mathf.PI * 2f;
                    Vector3 radialOffset = first * Mathf.Cos(angle) + second * Mathf.Sin(angle);
                    int vertexIndex = pathIndex * radialSegments + radialIndex;
                    vertices[vertexIndex] = path[pathIndex] + radialOffset * radius;
                    uv[vertexIndex] = new Vector2(radialIndex / (float)radialSegments, pathIndex / (float)(pathPointCount - 1));
                }
            }

            int triangleIndex = 0;
            for (int ring = 0; ring < pathPointCount - 1; ring++)
            {
                for (int spoke = 0; spoke < radialSegments; spoke++)
                {
                    int nextSpoke = (spoke + 1) % radialSegments;
                    int topA = ring * radialSegments + spoke;
                    int topB = ring * radialSegments + nextSpoke;
                    int bottomA = (ring + 1) * radialSegments + spoke;
                    int bottomB = (ring + 1) * radialSegments + nextSpoke;

                    triangles[triangleIndex++] = topA;
                    triangles[triangleIndex++] = topB;
                    triangles[triangleIndex++] = bottomA;
                    triangles[triangleIndex++] = topB;
                    triangles[triangleIndex++] = bottomB;
                    triangles[triangleIndex++] = bottomA;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "RuinedBodies_LowPolyGutTube";
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uv;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    [HarmonyPatch]
    internal static class NetworkObjectSpawnPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(NetworkObject))
                .Where(method => method.Name == "Spawn");
        }

        private static void Postfix(NetworkObject __instance)
        {
            RuinedBodiesPlugin.Instance?.OnNetworkObjectSpawned(__instance);
        }
    }

    [HarmonyPatch]
    internal static class LocalNetworkSpawnPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(NetworkSpawnManager))
                .Where(method =>
                    method.Name.IndexOf("SpawnNetworkObjectLocally", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static void Postfix(object[] __args)
        {
            RuinedBodiesPlugin plugin = RuinedBodiesPlugin.Instance;
            if (plugin == null || __args == null)
            {
                return;
            }

            foreach (object arg in __args)
            {
                if (arg is NetworkObject networkObject)
                {
                    plugin.OnNetworkObjectSpawned(networkObject);
                    return;
                }

                // Some NGO versions/arguments expose a network object ID rather than the object reference.
                if (arg is ulong networkId)
                {
                    NetworkManager manager = NetworkManager.Singleton;
                    if (manager != null &&
                        manager.SpawnManager != null &&
                        manager.SpawnManager.SpawnedObjects.TryGetValue(networkId, out NetworkObject spawnedObject) &&
                        spawnedObject != null)
                    {
                        plugin.OnNetworkObjectSpawned(spawnedObject);
                        return;
                    }
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class RuinedVisualLifecyclePatch
    {
        private static readonly string[] TargetNames =
        {
            "Start", "GrabItem", "EquipItem", "DiscardItem", "OnNetworkSpawn"
        };

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(GrabbableObject))
                .Where(method => TargetNames.Contains(method.Name));
        }

        [HarmonyPostfix]
        private static void Postfix(GrabbableObject __instance)
        {
            RuinedBodiesPlugin.Instance?.EnforceKnownRuinedVisual(__instance);
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "SetScrapValue")]
    internal static class RuinedScrapValuePatch
    {
        [HarmonyPrefix]
        private static void Prefix(GrabbableObject __instance, ref int __0)
        {
            RuinedBodiesPlugin plugin = RuinedBodiesPlugin.Instance;
            if (plugin != null && plugin.IsKnownRuinedItem(__instance))
            {
                __0 = 0;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(GrabbableObject __instance)
        {
            RuinedBodiesPlugin.Instance?.EnforceKnownRuinedItem(__instance);
        }
    }
}
