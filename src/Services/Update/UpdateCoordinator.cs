using GameLauncher.Models;
using GameLauncher.Services.Hashing;
using GameLauncher.Services.Helpers;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Update.Download;
using GameLauncher.Services.Update.IniFileService;
using GameLauncher.Services.Update.Parser;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace GameLauncher.Services.Update
{
    /// <summary>
    /// Coordinates the launcher update workflow:
    /// - Fetch and parse the remote update manifest (update.dat)
    /// - Determine which files need to be hashed, downloaded, or deleted
    /// - Hash local files in parallel (only when necessary) and persist results
    /// - Produce and execute an <see cref="UpdatePlan"/> with progress reporting
    /// - Provide high-level APIs for startup checks and full update runs
    /// </summary>
    /// <remarks>
    /// Paths from the manifest are treated as relative: case-sensitive comparisons are replaced with
    /// case-insensitive comparisons and all paths are normalized to the current root.
    /// Hash-based checks use a local cache filtered to the manifest, significantly reducing I/O
    /// when most files are unchanged. All long-running operations support cancellation via
    /// <see cref="CancellationToken"/> and will persist partial progress before aborting.
    /// </remarks>
    public class UpdateCoordinator : IUpdateCoordinator
    {
        /// <summary>
        /// Cache for canonical relative path keys to avoid redundant string transformations
        /// and Path.GetFullPath calls for the same paths.
        /// </summary>
        private const int CanonicalKeyCacheMaxEntries = 16384;
        private readonly IFileDownloader _downloader;
        private readonly string _gameRoot;
        private readonly IFileHashService _hasher;
        private readonly IIniDirectiveEvaluator _iniEval;
        private readonly ILogService _log;
        private readonly ILauncherOptions _options;
        private readonly IUpdateParser _parser;
        private readonly IUpdateSource _source;
        private readonly ILocalHashStore _store;
        private readonly ConcurrentDictionary<string, string> _canonicalKeyCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _canonicalKeyCacheLock = new();

        public UpdateCoordinator(IUpdateSource source, IUpdateParser parser, IFileHashService hasher,
            ILocalHashStore store, ILogService log, IFileDownloader downloader,
            ILauncherOptions options, IIniDirectiveEvaluator iniEval)
        {
            _source = source;
            _parser = parser;
            _hasher = hasher;
            _store = store;
            _log = log;
            _downloader = downloader;
            _options = options;
            _iniEval = iniEval;
            // options.GameRoot is the launcher folder; the game root is its parent, as in GameLaunchService.
            _gameRoot = Path.GetFullPath(Path.Combine(options.GameRoot, ".."));
        }

        private static bool IsFileMetadataEqual(FileInfo fi, LocalHashEntry entry)
        {
            if (fi is null || entry is null)
                return false;

            return fi.Length == entry.Length &&
                   fi.LastWriteTimeUtc.Ticks == entry.LastWriteUtcTicks &&
                   fi.CreationTimeUtc.Ticks == entry.CreationTimeUtcTicks &&
                   (int)fi.Attributes == entry.FileAttributes;
        }

        private bool IsWithinGameRoot(string fullPath)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(_gameRoot) ? "." : _gameRoot);
            var rel = Path.GetRelativePath(root, fullPath);
            return !Path.IsPathRooted(rel) &&
                   rel != ".." &&
                   !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                   !rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
        }
        #region Parallel Hashing Helpers
        private (string[] Targets, int SkippedCount, int NeedsHashingCount) DetermineHashTargets(
            UpdateManifest manifest,
            ConcurrentDictionary<string, LocalHashEntry> local,
            Func<string, string> normalize)
        {
            var distinctFiles = manifest.GameFileUpdates
                .GroupBy(f => ToCanonicalRelativeKey(f.Target), StringComparer.OrdinalIgnoreCase);

            // ⬇️ 1) Erst SELEKTIEREN (ohne local[] zu berühren)
            var candidatePaths = new List<string>();
            foreach (var g in distinctFiles)
            {
                var rawTarget = g.Key;
                var filePath = Path.GetFullPath(Path.Combine(_gameRoot, rawTarget.Replace('/', Path.DirectorySeparatorChar)));
                if (!IsWithinGameRoot(filePath))
                    continue;

                bool hasDelete = g.Any(f => f.IsDelete);
                var entry = g.FirstOrDefault(f => !f.IsDelete); // null bei reinen DELETE-Zeilen
                bool hasAlways = g.Any(f => f.IsAlways);
                bool hasIni = g.Any(f => f.IsIniUpdate);

                // IMMER NUR HASHEN, WENN ES EINE DOWNLOAD-ABSICHT IST
                if (entry is not null &&
                    !hasDelete &&       // keine DELETE für denselben Pfad
                    !hasAlways &&       // kein 'immer' (wird separat als Download geplant)
                    !hasIni &&          // INI-Dateien nie hashen
                    new FileInfo(filePath).Exists)
                {
                    candidatePaths.Add(rawTarget);
                }
            }

            // ⬇️ 2) NUR die Kandidaten — und wirklich nur die — mit local[] normalisieren
            int needsHashingCount = 0;
            int skippedCount = 0;

            var targets = candidatePaths
                .Select(f =>
                {
                    var filePath = Path.GetFullPath(Path.Combine(_gameRoot, f.Replace('/', Path.DirectorySeparatorChar)));
                    var fi = new FileInfo(filePath);
                    if (!fi.Exists)
                        return null;

                    var normalizedPath = normalize(f);
                    if (local.TryGetValue(normalizedPath, out var entry))
                    {
                        if (IsFileMetadataEqual(fi, entry))
                        {
                            skippedCount++;
                            return null;
                        }
                        needsHashingCount++;
                        _log.Debug($"Needs hashing (metadata mismatch): {normalizedPath} | " +
                            $"disk=size:{fi.Length},lwt:{fi.LastWriteTimeUtc.Ticks},ct:{fi.CreationTimeUtc.Ticks},attr:{(int)fi.Attributes} | " +
                            $"cache=size:{entry.Length},lwt:{entry.LastWriteUtcTicks},ct:{entry.CreationTimeUtcTicks},attr:{entry.FileAttributes}");
                    }
                    else
                    {
                        needsHashingCount++;
                        _log.Debug($"Needs hashing (not in cache): {normalizedPath}");
                    }

                    return filePath;
                })
                .Where(p => p != null)!
                .Cast<string>()
                .ToArray();

            return (targets, skippedCount, needsHashingCount);
        }


        /// <summary>
        /// Execute parallel file hashing using producer-consumer pattern with Channels
        /// </summary>
        private async Task ExecuteParallelHashingAsync(
            string[] targets,
            ConcurrentDictionary<string, LocalHashEntry> local,
            Func<string, string> normalize,
            IProgress<UpdateProgress> progress,
            CancellationToken ct)
        {
            int total = targets.Length;
            int processed = 0;
            int cpuWorkers = Math.Max(1, Environment.ProcessorCount - 1);

            // Adaptive batch size based on file count for optimal persistence frequency
            int batchSize = Math.Max(50, Math.Min(500, Math.Max(1, total / 20)));

            // Create unbounded channel for hash results (I/O-limited writes)
            var channel = Channel.CreateUnbounded<(string Key, LocalHashEntry Entry)>(
                new UnboundedChannelOptions
                {
                    SingleReader = true,  // Only the dedicated writer task reads
                    SingleWriter = false  // Multiple hash workers write concurrently
                });

            var writerTask = Task.Run(async () =>
            {
                var batch = new Dictionary<string, LocalHashEntry>(batchSize, StringComparer.OrdinalIgnoreCase);
                long lastFlushTick = Environment.TickCount64;

                try
                {
                    await foreach (var (key, entry) in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                    {
                        batch[key] = entry;

                        // Flush to disk every batchSize results OR every 5 seconds (whichever comes first)
                        if (batch.Count >= batchSize || (Environment.TickCount64 - lastFlushTick) >= 5000)
                        {
                            foreach (var kvp in batch)
                                local[kvp.Key] = kvp.Value;

                            await _store.SaveAsync(local).ConfigureAwait(false);
                            batch.Clear();
                            lastFlushTick = Environment.TickCount64;
                        }
                    }

                    // Final flush of remaining batch
                    if (batch.Count > 0)
                    {
                        foreach (var kvp in batch)
                            local[kvp.Key] = kvp.Value;

                        await _store.SaveAsync(local).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                   // Flush remaining batch on cancellation to avoid data loss
                   if (batch.Count > 0)
                   {
                       try
                       {
                           foreach (var kvp in batch)
                               local[kvp.Key] = kvp.Value;

                           await _store.SaveAsync(local).ConfigureAwait(false);
                           _log.LogInfo($"Cancellation flush: {batch.Count} entries saved.");
                       }
                       catch (Exception ex)
                       {
                           _log.LogError("Cancellation flush failed: " + ex.Message);
                       }
                   }
                   // Re-throw to allow upstream handling
                   throw;
                }
            }, ct);
            var hashingStartTime = DateTime.UtcNow;

            try
            {
                // Producer: Parallel hashing with CPU-bound concurrency
                await Parallel.ForEachAsync(
                    targets,
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = cpuWorkers,
                        CancellationToken = ct
                    },
                    async (relativePath, token) =>
                    {
                        try
                        {
                            var key = normalize(Path.GetRelativePath(_gameRoot, relativePath));
                            var fi = new FileInfo(relativePath);
                            var hash = await _hasher.ComputeAsync(relativePath, token).ConfigureAwait(false);
                            var entry = new LocalHashEntry(hash, fi.Length, fi.LastWriteTimeUtc.Ticks, fi.CreationTimeUtc.Ticks, (int)fi.Attributes);

                            await channel.Writer.WriteAsync((key, entry), token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // Re-throw to allow proper cancellation handling
                            throw;
                        }
                        catch (Exception ex)
                        {
                            _log.LogError("Hashing error: " + relativePath + " → " + ex.Message);
                        }
                        finally
                        {
                            // Atomic increment and conditional progress reporting
                            var current = Interlocked.Increment(ref processed);
                            if (current % Math.Max(1, total / 100) == 0 || current == total)
                            {
                                progress.Report(new UpdateProgress(
                                    total, current,
                                    $"Hashing… {current}/{total}"));
                            }
                        }
                    }).ConfigureAwait(false);

                // Signal completion to consumer
                channel.Writer.Complete();

                // Wait for consumer to finish writing
                await writerTask.ConfigureAwait(false);

                var elapsed = DateTime.UtcNow - hashingStartTime;
                _log.LogInfo($"Hashing completed: {processed}/{total} files in {elapsed.TotalSeconds:F2}s");
                progress.Report(new UpdateProgress(total, processed, "Hashing done."));
            }
            catch (OperationCanceledException)
            {
                channel.Writer.Complete();

                try { await writerTask.ConfigureAwait(false); }
                catch (OperationCanceledException) { /* expected during cancellation */ }
                catch (Exception ex) { _log.LogError("Writer task error during cancellation: " + ex.Message); }

                _log.LogWarning("Hashing aborted – intermediate progress saved.");
                throw; // Re-throw to allow caller to handle
            }
        }

        /// <summary>
        /// Load local hash cache and prune stale entries not referenced by manifest
        /// </summary>
        private async Task<ConcurrentDictionary<string, LocalHashEntry>> LoadAndPruneLocalCacheAsync(
            UpdateManifest manifest,
            Func<string, string> normalize,
            CancellationToken ct)
        {
            _log.LogInfo("Load local hashes…");
            var local = await _store.LoadAsync().ConfigureAwait(false);
            _log.LogInfo($"Local hash cache: {local.Count} entries loaded.");

            // Normalize manifest paths for comparison
            var distinctFiles = manifest.GameFileUpdates
                .GroupBy(f => ToCanonicalRelativeKey(f.Target), StringComparer.OrdinalIgnoreCase)
                .ToArray();

            _log.LogInfo($"Processing {distinctFiles.Length} unique files from manifest...");

            // HashSet for O(1) lookup instead of LINQ (much more efficient for large manifests)
            var manifestKeySet = new HashSet<string>(distinctFiles.Length, StringComparer.OrdinalIgnoreCase);
            foreach (var g in distinctFiles)
            {
                manifestKeySet.Add(g.Key);
            }

            // ✅ Thread-safe collections for parallel processing
            var toRemove = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            int iniRemovals = 0;
            int deleteRemovals = 0;
            int alwaysRemovals = 0;
            int missingFileRemovals = 0;
            int untrackedRemovals = 0;

            // 🔹 PARALLEL: Find untracked keys in cache using HashSet
            Parallel.ForEach(
                local.Keys,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount,
                    CancellationToken = ct
                },
                cachedKey =>
                {
                    if (!manifestKeySet.Contains(cachedKey))
                    {
                        toRemove.TryAdd(cachedKey, 0);
                        Interlocked.Increment(ref untrackedRemovals);
                    }
                });

            // 🔹 PARALLEL: Analyze manifest to identify stale/deletable entries
            var degree = Math.Max(1, Environment.ProcessorCount);
            await Parallel.ForEachAsync(
                distinctFiles,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = degree,
                    CancellationToken = ct
                },
                (group, token) =>
                {
                    var key = group.Key;

                    if (!local.ContainsKey(key))
                        return ValueTask.CompletedTask;

                    bool hasDelete = false;
                    bool hasAlways = false;
                    bool hasIni = false;
                    bool hasOther = false;

                    // Single pass through group items for efficiency
                    foreach (var item in group)
                    {
                        if (item.IsDelete)
                            hasDelete = true;
                        else
                            hasOther = true;

                        hasAlways |= item.IsAlways;
                        hasIni |= item.IsIniUpdate;

                        // Early exit if all flags determined
                        if (hasDelete && hasOther && hasAlways && hasIni)
                            break;
                    }

                    // Priority 1: DELETE-only entries always get removed
                    if (hasDelete && !hasOther)
                    {
                        toRemove.TryAdd(key, 0);
                        Interlocked.Increment(ref deleteRemovals);
                        return ValueTask.CompletedTask;
                    }

                    // Priority 2: INI-managed files - let evaluator/coordinator handle on demand
                    if (hasIni)
                    {
                        toRemove.TryAdd(key, 0);
                        Interlocked.Increment(ref iniRemovals);
                        return ValueTask.CompletedTask;
                    }

                    // Priority 3: 'always' flags indicate files that must not be cached
                    if (hasAlways)
                    {
                        toRemove.TryAdd(key, 0);
                        Interlocked.Increment(ref alwaysRemovals);
                        return ValueTask.CompletedTask;
                    }
                    // Priority 4: Trackable entries - remove only if file is missing
                    if (hasOther)
                    {
                        var gameFilePath = Path.Combine(_gameRoot, key.Replace('/', Path.DirectorySeparatorChar));
                        if (!File.Exists(gameFilePath))
                        {
                            toRemove.TryAdd(key, 0);
                            Interlocked.Increment(ref missingFileRemovals);
                        }
                    }

                    return ValueTask.CompletedTask;
                }).ConfigureAwait(false);

            // ✅ Batch remove all stale entries
            if (!toRemove.IsEmpty)
            {
                var removeCount = toRemove.Count;
                _log.LogInfo($"Removing {removeCount} stale entries from cache...");

                // Parallel removal for large batches
                Parallel.ForEach(
                    toRemove.Keys,
                    new ParallelOptions { MaxDegreeOfParallelism = degree },
                    key => local.TryRemove(key, out _));

                await _store.SaveAsync(local).ConfigureAwait(false);
                _log.LogInfo($"Pruned {removeCount} entries from local hash cache " +
                             $"(INI: {iniRemovals}, DELETE: {deleteRemovals}, ALWAYS: {alwaysRemovals}, " +
                             $"MISSING: {missingFileRemovals}, UNTRACKED: {untrackedRemovals}).");
            }
            else
            {
                _log.LogInfo("No stale cache entries found.");
            }

            return local;
        }

        private string ToCanonicalRelativeKey(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            // Try cache first (lock-free)
            if (_canonicalKeyCache.TryGetValue(path, out var cached))
                return cached;

            // 1) Normalize separators early
            //    keep it relative — we never want to absolutize weirdly oriented inputs
            string normalized = path
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(_gameRoot, normalized));

            // 2) Build the canonical relative key with forward slashes
            var key = Path.GetRelativePath(_gameRoot, fullPath)
                      .Replace('\\', '/')
                      .TrimStart('/');

            // Try cache lookup for canonical key (lock-free)
            if (_canonicalKeyCache.TryGetValue(key, out cached))
                return cached;

            lock (_canonicalKeyCacheLock)
            {
                // Double-check after lock (another thread may have added it)
                if (_canonicalKeyCache.TryGetValue(key, out cached))
                    return cached;

                // Eviction: clear entire cache when limit reached (simple strategy)
                if (_canonicalKeyCache.Count >= CanonicalKeyCacheMaxEntries)
                    _canonicalKeyCache.Clear();

                _canonicalKeyCache[key] = key;
                if (!string.Equals(path, key, StringComparison.OrdinalIgnoreCase))
                    _canonicalKeyCache[path] = key; // duplicate entry for raw path

                return key;
            }
        }
        #endregion

        /// <summary>
        /// Build the plan from the downloaded manifest and the local hash cache.
        /// Then, over all files:
        ///  - record deletes
        ///  - evaluate INI-entries
        ///  - re-compute hashes (in parallel) for entries missing or stale in cache
        ///  - schedule downloads on hash mismatch or missing files
        /// </summary>
        public async Task<UpdatePlan> BuildPlanAsync(CancellationToken ct)
        {
            await using var stream = await _source.GetUpdateDatAsync(ct).ConfigureAwait(false);
            var manifest = await _parser.ParseAsync(stream, ct).ConfigureAwait(false);
            var cache = await _store.LoadAsync().ConfigureAwait(false);

            var items = new List<PlanItem>(manifest.GameFileUpdates.Count);

            var rehashCandidates = new ConcurrentDictionary<string, PlanItem>(StringComparer.OrdinalIgnoreCase);

            var distinctFiles = manifest.GameFileUpdates
    .GroupBy(f => ToCanonicalRelativeKey(f.Target), StringComparer.OrdinalIgnoreCase);

            foreach (var g in distinctFiles)
            {
                var rawTarget = g.Key;
                // Einheitlich relativieren, dann absolut zum Game-Root
                var filePath = Path.GetFullPath(Path.Combine(_gameRoot, rawTarget.Replace('/', Path.DirectorySeparatorChar)));
                if (!IsWithinGameRoot(filePath))
                {
                    _log.LogWarning("Skipping manifest entry outside game root: " + rawTarget);
                    continue;
                }

                bool hasDelete = g.Any(f => f.IsDelete);
                var entry = g.FirstOrDefault(f => !f.IsDelete); // null bei reinen DELETE-Zeilen
                bool hasAlways = g.Any(f => f.IsAlways);
                var fileInfo = new FileInfo(filePath);

                // Entferne immer den Cache-Eintrag bei DELETE; lösche die Datei nur, wenn sie existiert
                if (hasDelete)
                {
                    if (fileInfo.Exists)
                        items.Add(new PlanItem(PlanAction.Delete, filePath, SourceRel: null, ExpectedHash: null));

                    cache.TryRemove(rawTarget, out _);
                }

                // Kein Download-Eintrag mehr vorhanden?  →  fertig
                if (entry is null)
                    continue;

                // Entscheidung, ob Datei geladen werden muss

                bool shouldDownload = false;

                // 1) Explizit gelöscht (zusätzlicher Download obwohl delete)
                if (hasDelete) shouldDownload = true;
                // 2) Datei fehlt lokal
                else if (!fileInfo.Exists) shouldDownload = true;
                // 3) 'immer'-Flag – unabhängig vom Cache zwingend laden
                else if (hasAlways)
                {
                    shouldDownload = true;
                    _log.Debug("Always download: " + rawTarget + " (marked with 'immer')");
                }
                // 4) INI-Abschnitt passt nicht
                else if (entry.IsIniUpdate)
                {
                    string actual = string.Empty;

                    bool needsUpdate = _iniEval.TryParse(entry.Hash, out var directive) && _iniEval.RequiresUpdateFor(filePath, directive, out actual);
                    if (needsUpdate)
                    {
                        shouldDownload = true;
                        _log.DebugWarn($"INI mismatch: [{directive.Section}] {directive.Key} expected='{directive.Expected}' actual='{actual}' → plan download");
                    }
                }
                // 5) Hash-Prüfung
                else if (!string.IsNullOrWhiteSpace(entry.Hash))
                {
                    if (!cache.TryGetValue(rawTarget, out var hit) || !IsFileMetadataEqual(fileInfo, hit))
                    {
                        // Kalt/Stale → später neu hashen, wenn nicht schon DELETE/Download bestimmt ist
                        rehashCandidates[rawTarget] = new PlanItem(PlanAction.Download, filePath, entry.Source, entry.Hash);
                    }
                    else if (!string.Equals(hit.Hash, entry.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        // Warme Info: sicherer Mismatch → Download einplanen
                        shouldDownload = true;
                    }
                }

                if (shouldDownload)
                    items.Add(new PlanItem(PlanAction.Download, filePath, entry.Source, entry.Hash));
            }

            if (!rehashCandidates.IsEmpty)
            {
                // Wir begrenzen die CPU-Degradation etwas: (cores - 1)
                var degree = Math.Max(1, Environment.ProcessorCount - 1);

                // Parallel.ForEachAsync mit MaxDegree
                // Jedes key in die Liste nehmen und parallel im DegreeOfParallelism parallelisieren über ProcessorCount - 1 Cores
                await Parallel.ForEachAsync(
                    rehashCandidates.Keys,
                    new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = ct },
                    async (key, token) =>
                    {
                        try
                        {
                            var fullPath = Path.GetFullPath(Path.Combine(_gameRoot, key.Replace('/', Path.DirectorySeparatorChar)));
                            var fileInfo = new FileInfo(fullPath);
                            var actualHash = await _hasher.ComputeAsync(fullPath, token).ConfigureAwait(false);

                            // After the file has been hashed
                            cache[key] = new LocalHashEntry(
                                actualHash,
                                fileInfo.Length,
                                fileInfo.LastWriteTimeUtc.Ticks,
                                fileInfo.CreationTimeUtc.Ticks,
                                (int)fileInfo.Attributes);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            // We log it, but do not plan it → will then count as Download via hash-mismatch/missing
                            _log.LogError("Rehash error: " + key + " → " + ex.Message);
                        }
                    }
                    ).ConfigureAwait(false);

                // Cache nach dem Rehash persistieren, damit nachfolgende Runs „warm" starten
                await _store.SaveAsync(cache).ConfigureAwait(false);

                // Ergebnisse mergen: Nur Einträge hinzufügen, deren Hash jetzt auffällt
                foreach (var kv in rehashCandidates)
                {
                    // Wenn kein Eintrag existiert (Fehler) ODER der Hash nicht matcht → Download-Item sicherstellen
                    if (!cache.TryGetValue(kv.Key, out var computed) ||
                        !string.Equals(computed.Hash, kv.Value.ExpectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        items.Add(kv.Value);
                        _log.LogWarning($"Hash mismatch after rehash: '{kv.Key}' → expected {kv.Value.ExpectedHash}, got {computed?.Hash ?? "<no entry>"}. Scheduling download.");
                    }
                }
            }

            return new UpdatePlan { Items = items };
        }

        /// <summary>
        /// Execute the update plan (delete first, then download)
        /// </summary>
        public async Task ExecutePlanAsync(
            UpdatePlan plan, Uri baseUri,
            IProgress<UpdateProgress> progress,
            CancellationToken ct)
        {
            var cache = await _store.LoadAsync().ConfigureAwait(false);
            var cacheUpdates = new ConcurrentDictionary<string, LocalHashEntry>(StringComparer.OrdinalIgnoreCase);
            var cacheRemovals = new ConcurrentBag<string>();

            if (plan.TotalCount == 0)
            {
                progress.Report(new UpdateProgress(0, 0, "All up to date."));
                return;
            }

            int processed = 0;
            progress.Report(new UpdateProgress(plan.TotalCount, 0, "Starting update…"));

            try
            {
                // Deletions
                foreach (var d in plan.Items.Where(i => i.Action == PlanAction.Delete))
                {
                    try
                    {
                        FileHelper.SafeDelete(d.TargetPath!);

                        // Cache bereinigen
                        var key = ToCanonicalRelativeKey(d.TargetPath);
                        cacheRemovals.Add(key);

                        _log.Debug("Deleted: " + d.TargetPath);
                    }
                    catch (Exception ex)
                    {
                        _log.LogError("Delete failed: " + d.TargetPath + " → " + ex.Message);
                    }

                    processed++;
                    progress.Report(new UpdateProgress(plan.TotalCount, processed, $"Deleting… {processed}/{plan.TotalCount}"));
                }

                // Downloads
                var toDownload = plan.Items.Where(i => i.Action == PlanAction.Download).ToList();
                if (toDownload.Count > 0)
                {
                    // Check if server is reachable before starting downloads
                    var serverReachable = await _downloader.IsServerReachableAsync(baseUri, ct).ConfigureAwait(false);
                    if (!serverReachable)
                    {
                        _log.LogError("Update server is not reachable. Aborting download.");
                        // The deletions done so far stay out of the cache, and the failure is shown.
                        foreach (var k in cacheRemovals) cache.TryRemove(k, out _);
                        await _store.SaveAsync(cache).ConfigureAwait(false);
                        progress.Report(new UpdateProgress(plan.TotalCount, processed, "Update server is not reachable."));
                        throw new HttpRequestException("Update server is not reachable.");
                    }

                    var maxConcurrent = Math.Max(1, Math.Min(_options.MaxParallelDownloads, 8)); // Limit to 8 parallel downloads
                    int downloadFailures = 0;
                    var downloadStartTime = DateTime.UtcNow;
                    long totalBytes = 0;

                    // WICHTIG: Ordner VOR den Downloads erstellen, um Race-Conditions zu vermeiden
                    // Alle benötigten Zielverzeichnisse vorab erstellen (vermeidet Race-Conditions)
                    var neededDirs = new HashSet<string>(toDownload.Count, StringComparer.OrdinalIgnoreCase);
                    foreach (var item in toDownload)
                    {
                        var dir = Path.GetDirectoryName(item.TargetPath);
                        if (!string.IsNullOrEmpty(dir))
                            neededDirs.Add(dir);
                    }
                    foreach (var dir in neededDirs)
                    {
                        Directory.CreateDirectory(dir);
                    }

                    _log.LogInfo($"Starting parallel download of {toDownload.Count} files with {maxConcurrent} concurrent connections...");

                    // Parallel download with concurrency limit
                    await Parallel.ForEachAsync(
                        toDownload,
                        new ParallelOptions
                        {
                            MaxDegreeOfParallelism = maxConcurrent,
                            CancellationToken = ct
                        },
                        async (item, token) =>
                        {
                            var tmp = item.TargetPath + ".tmp";
                            var rel = item.SourceRel;
                            var key = ToCanonicalRelativeKey(item.TargetPath); // Normalized key
                            var expectedHash = item.ExpectedHash;
                            var hasExpectedHash = !string.IsNullOrWhiteSpace(expectedHash);
                            // INI entries are accepted as-is
                            var isIni = hasExpectedHash && _iniEval.TryParse(expectedHash!, out _);
                            var isAlways = hasExpectedHash && expectedHash!.Contains("immer", StringComparison.OrdinalIgnoreCase);
                            try
                            {
                                await _downloader.DownloadAsync(baseUri, rel, tmp, null, token).ConfigureAwait(false);

                                var actualHash = (hasExpectedHash || (!isIni && !isAlways))
                                    ? await _hasher.ComputeAsync(tmp, token).ConfigureAwait(false)
                                    : string.Empty;

                                // A file whose hash differs from the manifest fails; the catch below counts it and removes the .tmp
                                if (hasExpectedHash && !isAlways && !isIni && !actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new InvalidDataException($"Hash mismatch after download: '{rel}' → expected {expectedHash}, got {actualHash}.");
                                }

                                // Replacement with retries: move old file to .bak, then move new file into place

                                await FileHelper.SafeReplaceWithRetryAsync(
                                    tmp,
                                    item.TargetPath,
                                    item.TargetPath + ".bak",
                                    maxRetries: 3,
                                    delayMs: 500)
                                    .ConfigureAwait(false);

                                if (!isIni && !isAlways)
                                {
                                    var downloadedInfo = new FileInfo(item.TargetPath);
                                    cacheUpdates[key] = new LocalHashEntry(actualHash, downloadedInfo.Length, downloadedInfo.LastWriteTimeUtc.Ticks, downloadedInfo.CreationTimeUtc.Ticks, (int)downloadedInfo.Attributes);
                                    Interlocked.Add(ref totalBytes, downloadedInfo.Length);
                                }
                                else
                                {
                                    cacheRemovals.Add(key); // no cache for INI / ALWAYS
                                }
                                _log.Debug("Downloaded: → '" + item.TargetPath + "'");
                            }
                            catch (Exception ex)
                            {
                                Interlocked.Increment(ref downloadFailures);
                                _log.LogError("Download failed: → " + ex.Message);
                                FileHelper.SafeDelete(tmp);
                            }
                            finally
                            {
                                var current = Interlocked.Increment(ref processed);
                                    progress.Report(new UpdateProgress(plan.TotalCount, current, $"Updating… {current}/{plan.TotalCount}"));
                            }
                        }
                    ).ConfigureAwait(false);

                    var elapsed = DateTime.UtcNow - downloadStartTime;
                    var totalMb = totalBytes / 1_048_576.0;
                    var mbPerSec = (elapsed.TotalSeconds > 0) ? (totalMb / elapsed.TotalSeconds) : 0;
                    _log.LogInfo($"Download completed: {toDownload.Count - downloadFailures}/{toDownload.Count} files " +
                                 $"({totalMb:F2} MB) in {elapsed.TotalSeconds:F2}s @ {mbPerSec:F2} MB/s");
                }
                else
                {
                    _log.LogInfo("No files to download.");
                }
            }
            catch (OperationCanceledException)
            {
                // Best-effort persist progress on user cancellation
                _log.LogWarning("Update cancelled by user – saving progress...");
                uint removedCacheEntries = 0;
                uint changedCacheEntries = 0;

                Parallel.ForEach(cacheRemovals, k =>
                {
                    if (cache.TryRemove(k, out var _))
                        Interlocked.Increment(ref removedCacheEntries);
                });

                Parallel.ForEach(cacheUpdates, kv =>
                {
                    if (cache.TryGetValue(kv.Key, out var existing))
                    {
                        if (existing != kv.Value)
                        {
                            cache[kv.Key] = kv.Value;
                            Interlocked.Increment(ref changedCacheEntries);
                        }
                    }
                    else
                    {
                        cache[kv.Key] = kv.Value;
                        Interlocked.Increment(ref changedCacheEntries);
                    }
                });

                try
                {
                    await _store.SaveAsync(cache).ConfigureAwait(false);
                    _log.LogInfo($"Progress saved: {changedCacheEntries} file(s) updated, {removedCacheEntries} removedCacheEntries from cache.");
                }
                catch (Exception ex)
                {
                    _log.LogError("Failed to save progress after cancellation: " + ex.Message);
                }
                progress.Report(new UpdateProgress(plan.TotalCount, processed, "Update cancelled."));
                throw; // Re-throw to allow caller to handle cancellation
            }


            // Final cache adjustments
            foreach (var k in cacheRemovals) cache.TryRemove(k, out _);
            foreach (var kv in cacheUpdates) cache[kv.Key] = kv.Value;

            await _store.SaveAsync(cache).ConfigureAwait(false);
            progress.Report(new UpdateProgress(plan.TotalCount, processed, "Update finished."));
        }


        /// <summary>
        /// Check if there are pending updates available
        /// </summary>
        public async Task<bool> HasPendingUpdatesAsync(CancellationToken ct)
        {
            var plan = await BuildPlanAsync(ct).ConfigureAwait(false);
            return plan.TotalCount > 0;
        }

        /// <summary>
        /// Startup: determine required hash verifications
        /// </summary>
        public async Task RunStartupAsync(IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            _log.LogInfo("Load update data from server…");
            await using var stream = await _source.GetUpdateDatAsync(ct).ConfigureAwait(false);

            progress.Report(new UpdateProgress(0, 0, "Load update…"));

            var manifest = await _parser.ParseAsync(stream, ct).ConfigureAwait(false);

            var local = await LoadAndPruneLocalCacheAsync(manifest, rel => ToCanonicalRelativeKey(rel), ct).ConfigureAwait(false);

            var (targets, skippedCount, needsHashingCount) = DetermineHashTargets(manifest, local, rel => ToCanonicalRelativeKey(rel));

            _log.LogInfo($"Hash analysis: {skippedCount} files up-to-date, {needsHashingCount} files need hashing.");
            progress.Report(new UpdateProgress(targets.Length, 0, "Determine local hashes…"));

            if (targets.Length == 0)
            {
                progress.Report(new UpdateProgress(0, 0, "All hashes up-to-date."));
                return;
            }

            await ExecuteParallelHashingAsync(targets, local, rel => ToCanonicalRelativeKey(rel), progress, ct).ConfigureAwait(false);
        }
    }
}
