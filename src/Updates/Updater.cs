/*
 * Handles self-updates of the running executable. Offers from the licence server or another
 * channel are validated, stored in a JSON state file and downloaded in the background as a gzip
 * package that can resume. The package is decompressed and hashed in one pass, then checked
 * against a SHA-256 digest and an ECDSA signature before it is marked ready. To install, the
 * running executable is copied to a backup, and that copy is started with the process to wait for,
 * the file to replace, the new version and a rescue copy; rollback uses the same launcher. All
 * persisted state sits in one State object guarded by Gate, and Init must run first so that state
 * is loaded.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Remote;

namespace NorlaZa.Borne.Updates;

/// <summary>
/// Mises à jour du logiciel : ce que le serveur annonce, le téléchargement d'un fichier signé par
/// l'éditeur, la vérification (empreinte + signature), puis la bascule : on sauvegarde la
/// version en cours, et cette copie sert d'installateur pour remplacer Bootheo.exe et relancer le logiciel.
/// </summary>
public static class Updater
{
    /// <summary>
    /// Public key in PEM form that VerifySignature imports on each check to verify the publisher's
    /// signature.
    /// </summary>
    internal const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3iQQOJ/y31SKt7c0oIXHYwTU33zO\r\nDhM970eDr91zJuNvhrXMCISEqP4pUTJ4L3fw7Otn1D51OzJjU+BCEG6IeA==\r\n-----END PUBLIC KEY-----";
    /// <summary>
    /// 700 MiB cap on the announced uncompressed size in Parse, and on the compressed package when
    /// no compressed size is announced.
    /// </summary>
    const long MaxExeBytes = 700L * 1024 * 1024;

    static readonly Regex VersionPattern = new(@"^\d{1,4}\.\d{1,5}\.\d{1,6}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Guards _state, _working and _nextAttempt; Progress, LastError and _justUpdated are written
    /// outside it.
    /// </summary>
    static readonly object Gate = new();
    static State _state = new();
    /// <summary>
    /// Earliest UTC time at which EnsureDownload may start another attempt; it is pushed 3 minutes
    /// ahead after a failed download and reset to MinValue when an operator request lifts a
    /// refusal.
    /// </summary>
    static DateTime _nextAttempt = DateTime.MinValue;
    /// <summary>
    /// Set by Init only when --apres-maj names the running version; ConfirmStarted arms its timer
    /// only when this is non-null.
    /// </summary>
    static string? _justUpdated;
    /// <summary>
    /// Claimed by EnsureDownload and released in DownloadAsync's finally block, so at most one
    /// download runs at a time.
    /// </summary>
    static bool _working;

    /// <summary>Avancement du téléchargement en cours (null sinon).</summary>
    public static int? Progress { get; private set; }
    /// <summary>
    /// Message of the last failed download; it is cleared when a new download starts, so an empty
    /// string means no current error.
    /// </summary>
    public static string LastError { get; private set; } = "";
    /// <summary>Prévient l'interface que l'état a bougé (disponible, prête, téléchargement).</summary>
    public static event Action? Changed;

    /// <summary>
    /// Holds the state file, staged executables, partial downloads, the backup and rescue copies,
    /// and the ok and failure markers.
    /// </summary>
    public static string Dir => Path.Combine(Paths.Root, "maj");
    static string StateFile => Path.Combine(Dir, "etat.json");
    public static string BackupExe => Path.Combine(Dir, "Bootheo.precedent.exe");
    static string RescueExe => Path.Combine(Dir, "Bootheo.secours.exe");

    /// <summary>
    /// Staged, verified executable; a version counts as ready only when this file exists and
    /// _state.Prete names the same version.
    /// </summary>
    static string ReadyFile(string version) => Path.Combine(Dir, $"Bootheo-{version}.exe");
    /// <summary>Marqueur posé après démarrage réussi de ce numéro de version.</summary>
    public static string OkMarker(string version) => Path.Combine(Dir, $"ok-{version}.txt");
    /// <summary>Marqueur posé par l'installeur quand on revient sur la version précédente.</summary>
    public static string FailMarker(string version) => Path.Combine(Dir, $"echec-{version}.txt");

    public static UpdateOffer? Available { get { lock (Gate) return _state.Offre; } }
    public static UpdateOffer? Ready { get { lock (Gate) return _state.Prete; } }
    public static string? LastResult { get { lock (Gate) return _state.DernierResultat; } }
    public static string? PreviousVersion
    {
        get
        {
            // A recorded previous version is reported only while the backup executable still
            // exists, so a state entry without its file yields null.
            lock (Gate) return _state.Precedente is not null && File.Exists(BackupExe) ? _state.Precedente : null;
        }
    }

    /// <summary>Mise à jour déjà écartée : ni invitation, ni relance, jusqu'à réinstallation manuelle.</summary>
    public static bool IsRefused(string version) { lock (Gate) return _state.Refusees.Contains(version); }
    /// <summary>Cette version (empreinte) avait une signature invalide : jamais téléchargée.</summary>
    public static bool IsRejected(UpdateOffer offer) { lock (Gate) return _state.SignaturesInvalides.Contains(offer.Sha256); }

    /// <summary>Au démarrage : lit l'état, note la version qui vient d'être installée ou le résultat
    /// d'une installation qui a échoué, et nettoie les fichiers de l'installation terminée.</summary>
    public static void Init(string[] args)
    {
        // The whole startup pass runs under Gate so no other member sees a half-loaded state.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                _state = Json.Load<State>(StateFile);
            }
            catch (Exception ex)
            {
                // Any failure to create the folder or read the state falls back to an empty State,
                // which loses offers, refusals and the previous-version record.
                Log.Warn("État des mises à jour illisible, remis à zéro : " + ex.Message);
                _state = new State();
            }

            try
            {
                // Each failure marker adds its version to the refused list and its text becomes
                // the last result; with several markers, the last one read wins, and every marker
                // is deleted.
                foreach (var file in Directory.GetFiles(Dir, "echec-*.txt"))
                {
                    // For example "echec-1.4.2.txt" gives "1.4.2"; a name that fails the version
                    // pattern is still read and deleted, but it is not refused.
                    var failed = Path.GetFileNameWithoutExtension(file)["echec-".Length..];
                    if (VersionPattern.IsMatch(failed) && !_state.Refusees.Contains(failed))
                        _state.Refusees.Add(failed);
                    _state.DernierResultat = File.ReadAllText(file).Trim();
                    Log.Warn("Mise à jour : " + _state.DernierResultat);
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Lecture du résultat de mise à jour impossible : " + ex.Message);
            }

            // L'installateur nous passe « --apres-maj <version> » : le logiciel attend d'être bien
            // démarré avant de confirmer la mise à jour.
            var after = Array.IndexOf(args, "--apres-maj");
            // The flag counts only when it is followed by the exact running version, e.g.
            // ["--apres-maj", "1.4.2"] while App.Version is "1.4.2"; any other value leaves
            // nothing to confirm.
            if (after >= 0 && after + 1 < args.Length && args[after + 1] == App.Version)
                _justUpdated = App.Version;

            // Mise à jour devenue inutile (version déjà atteinte) : on range.
            if (_state.Prete is not null && !IsNewer(_state.Prete.Version, App.Version))
            {
                // A staged version that is not newer than the running one, e.g. 1.4.2 once 1.4.2
                // is running, is deleted and forgotten.
                TryDelete(ReadyFile(_state.Prete.Version));
                _state.Prete = null;
            }
            if (_state.Offre is not null && !IsNewer(_state.Offre.Version, App.Version))
                _state.Offre = null;
            // Keeps only the 20 most recent refusals by dropping the oldest at the front; with 23
            // entries the first 3 go.
            if (_state.Refusees.Count > 20) _state.Refusees.RemoveRange(0, _state.Refusees.Count - 20);
            // The rescue copy is needed only during a rollback and is removed once a process
            // starts again.
            TryDelete(RescueExe);
            Save();
        }
    }

    /// <summary>Au démarrage, en mode automatique : si la version annoncée pour une installation
    /// automatique est déjà prête et vérifiée, renvoie son numéro (null sinon).</summary>
    public static string? PendingStartupInstall()
    {
        lock (Gate)
        {
            // Returns a version only in "auto" mode when the current offer is automatic and
            // matches the staged version, that version is not refused, it is still newer, and its
            // file is on disk.
            if (App.Config.Maj.Mode != "auto") return null;
            var offer = _state.Offre;
            var ready = _state.Prete;
            if (offer is null || ready is null || !offer.Auto || offer.Version != ready.Version) return null;
            if (_state.Refusees.Contains(ready.Version) || !IsNewer(ready.Version, App.Version)) return null;
            if (!File.Exists(ReadyFile(ready.Version))) return null;
            return ready.Version;
        }
    }

    /// <summary>Après démarrage réussi d'une version fraîchement installée : confirme au bout de
    /// quelques secondes. Le résultat est mémorisé.</summary>
    public static void ConfirmStarted(Dispatcher dispatcher)
    {
        // Returns at once unless Init saw a matching --apres-maj argument.
        var version = _justUpdated;
        if (version is null) return;
        // Background-priority timer on the given dispatcher, so the ok marker is written only if
        // the process is still running 20 seconds after this call.
        var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromSeconds(20),
        };
        timer.Tick += (_, _) =>
        {
            // Stopped first so the tick body runs once.
            timer.Stop();
            try
            {
                // The marker holds the local time in the sortable "s" format; a failure to write
                // it is logged, and the result below is still recorded.
                File.WriteAllText(OkMarker(version), DateTime.Now.ToString("s",
                    System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Log.Error("Confirmation de la mise à jour impossible", ex);
            }
            lock (Gate)
            {
                // The result text names the prior version when one was kept by StartInstall.
                _state.DernierResultat = $"Version {version} installée le {DateTime.Now:dd/MM/yyyy à HH:mm}"
                    + (_state.Precedente is not null ? $" (avant : {_state.Precedente})." : ".");
                Save();
            }
            Log.Info($"Mise à jour vers la version {version} confirmée : le logiciel fonctionne.");
            _justUpdated = null;
            Changed?.Invoke();
        };
        timer.Start();
    }

    /// <summary>Offre annoncée par le serveur. URL relative résolue contre le serveur appelé.</summary>
    public static UpdateOffer? Parse(JsonNode? node, string baseUrl)
    {
        // Anything other than a JSON object yields null.
        if (node is not JsonObject o) return null;
        try
        {
            // Missing fields default to empty or zero so the validation below rejects them, while
            // "auto" defaults to true; a field of the wrong JSON type throws in GetValue and is
            // caught below.
            var offer = new UpdateOffer
            {
                Version = o["version"]?.GetValue<string>() ?? "",
                Sha256 = (o["sha256"]?.GetValue<string>() ?? "").ToLowerInvariant(),
                Taille = o["taille"]?.GetValue<long>() ?? 0,
                TailleGz = o["taille_gz"]?.GetValue<long>() ?? 0,
                Signature = o["signature"]?.GetValue<string>() ?? "",
                Notes = o["notes"]?.GetValue<string>() ?? "",
                Auto = o["auto"]?.GetValue<bool>() ?? true,
            };
            var path = o["chemin"]?.GetValue<string>() ?? "";
            offer.Url = path.StartsWith("https://", StringComparison.Ordinal)
                ? path : $"{baseUrl.TrimEnd('/')}/{path.TrimStart('/')}";
            // Rejects a bad version, a digest whose length is not the 64 hex characters of
            // SHA-256, a size outside 1 byte to 700 MiB, an empty signature, or a URL that
            // RemoteAgent.IsAllowedUrl declines; the compressed size is not checked here.
            if (!VersionPattern.IsMatch(offer.Version) || offer.Sha256.Length != 64
                || offer.Taille <= 0 || offer.Taille > MaxExeBytes
                || offer.Signature.Length == 0 || !RemoteAgent.IsAllowedUrl(offer.Url))
            {
                Log.Warn("Offre de mise à jour incomplète, ignorée.");
                return null;
            }
            return offer;
        }
        catch (Exception ex)
        {
            Log.Warn("Offre de mise à jour illisible : " + ex.Message);
            return null;
        }
    }

    /// <summary>Enregistre l'offre d'un canal (null = les serveurs de ce canal n'en proposent
    /// plus), efface une offre devenue sans objet, et déclenche le téléchargement si besoin.
    /// « requested » = l'opérateur a demandé la mise à jour maintenant : retire les refus côté
    /// borne pour que le téléchargement reparte aussitôt.</summary>
    public static void Offer(UpdateOffer? offer, string canal, bool requested = false)
    {
        lock (Gate)
        {
            if (offer is null)
            {
                // Rien annoncé par ce canal : ne pas écraser l'offre de l'autre canal.
                if (_state.Offre is not null && (_state.Canal is null || _state.Canal == canal))
                {
                    _state.Offre = null;
                    Save();
                    Changed?.Invoke();
                }
                return;
            }
            // Offers that are not newer than the running version are dropped without touching the
            // state.
            if (!IsNewer(offer.Version, App.Version)) return;

            // Only a change of version, digest, auto flag or channel counts, so repeated identical
            // announcements do not save or notify; the stored offer is still replaced, e.g. to
            // pick up a new URL.
            var changed = _state.Offre is null || _state.Offre.Version != offer.Version
                || _state.Offre.Sha256 != offer.Sha256 || _state.Offre.Auto != offer.Auto
                || _state.Canal != canal;
            // An operator request lifts a refusal of this version and clears the retry delay so
            // the download can start at once.
            if (requested && _state.Refusees.Remove(offer.Version))
            {
                changed = true;
                _nextAttempt = DateTime.MinValue;
            }
            _state.Offre = offer;
            _state.Canal = canal;
            if (changed)
            {
                Save();
                Log.Info($"Mise à jour disponible : version {offer.Version}"
                    + (offer.Auto ? "" : " (installation sur demande seulement)") + ".");
                Changed?.Invoke();
            }

            // Refused versions, digests with a known bad signature, and versions already staged on
            // disk all stop here without downloading.
            if (_state.Refusees.Contains(offer.Version)) return;
            if (_state.SignaturesInvalides.Contains(offer.Sha256)) return;
            if (_state.Prete?.Version == offer.Version && File.Exists(ReadyFile(offer.Version))) return;
        }
        // Called outside the lock; EnsureDownload takes Gate again and applies its own checks.
        EnsureDownload();
    }

    /// <summary>Version déjà téléchargée, vérifiée et signée : installable maintenant.</summary>
    public static bool IsReady(string version)
    {
        lock (Gate) return _state.Prete?.Version == version && File.Exists(ReadyFile(version));
    }

    public static bool IsDownloading { get { lock (Gate) return _working; } }

    /// <summary>Lance le téléchargement de l'offre en cours, si aucun téléchargement n'est en
    /// cours et que la dernière tentative n'est pas trop récente.</summary>
    static void EnsureDownload()
    {
        lock (Gate)
        {
            // Skips while a download runs or within 3 minutes of a failure; _working is claimed
            // under the lock so two callers cannot both start one.
            if (_working || DateTime.UtcNow < _nextAttempt) return;
            var offer = _state.Offre;
            if (offer is null || offer.Url.Length == 0) return;
            _working = true;
        }
        // Fire-and-forget: DownloadAsync catches its own errors and resets _working in every case.
        _ = Task.Run(DownloadAsync);
    }

    static async Task DownloadAsync()
    {
        UpdateOffer? offer;
        // The offer is read once; a different offer that arrives during the download is picked up
        // only by a later attempt.
        lock (Gate) offer = _state.Offre;
        if (offer is null) { lock (Gate) _working = false; return; }
        // The compressed package survives failed attempts so it can be resumed, while the
        // decompressed .part file is rebuilt each time.
        var pack = Path.Combine(Dir, $"Bootheo-{offer.Version}.exe.gz.part");
        var partial = Path.Combine(Dir, $"Bootheo-{offer.Version}.exe.part");
        var ready = false;
        try
        {
            Directory.CreateDirectory(Dir);
            // Frees the folder of other versions' packages and staged files before this one grows.
            CleanupOtherDownloads(offer.Version);
            Progress = 0; LastError = ""; Changed?.Invoke();
            // Without an announced compressed size, the package may grow up to 700 MiB.
            var maxPackage = offer.TailleGz > 0 ? offer.TailleGz : MaxExeBytes;
            var existing = File.Exists(pack) ? new FileInfo(pack).Length : 0;
            // A leftover larger than the limit is discarded, so the download restarts from zero.
            if (existing > maxPackage) { TryDelete(pack); existing = 0; }
            // The network is skipped when the package already has its announced compressed size;
            // without that size, the server is always contacted, still resuming from any leftover
            // bytes.
            if (offer.TailleGz <= 0 || existing < offer.TailleGz)
            {
                // No per-request timeout; the 2-hour token below bounds the whole transfer
                // instead.
                using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                http.DefaultRequestHeaders.UserAgent.ParseAdd($"Bootheo/{App.Version}");
                using var req = new HttpRequestMessage(HttpMethod.Get, offer.Url);
                // Resumes from the bytes on disk, e.g. 41943040 bytes already there send "Range:
                // bytes=41943040-".
                if (existing > 0) req.Headers.Range = new RangeHeaderValue(existing, null);
                using var cts = new CancellationTokenSource(TimeSpan.FromHours(2));
                // ResponseHeadersRead lets the body stream to disk instead of being buffered in
                // memory.
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                // 416 means the server cannot serve that offset, so the leftover is deleted and
                // the thrown error leads to a fresh start on the next attempt.
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    TryDelete(pack);
                    throw new InvalidDataException("Téléchargement à reprendre depuis le début.");
                }
                if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"Téléchargement refusé par le serveur ({(int)resp.StatusCode}).");
                // Only a 206 reply appends to the file; a 200 reply to a range request carries the
                // whole file, so the file is rewritten from the start.
                var resuming = resp.StatusCode == HttpStatusCode.PartialContent && existing > 0;
                if (!resuming) existing = 0;
                await using (var input = await resp.Content.ReadAsStreamAsync(cts.Token))
                await using (var file = new FileStream(pack, resuming ? FileMode.Append : FileMode.Create,
                                 FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[256 * 1024];
                    var sw = Stopwatch.StartNew();
                    int read;
                    while ((read = await input.ReadAsync(buffer, cts.Token)) > 0)
                    {
                        existing += read;
                        // The count includes bytes from earlier attempts, so the total on disk is
                        // what is checked against the limit.
                        if (existing > maxPackage) throw new InvalidDataException("Fichier plus gros qu'annoncé, téléchargement refusé.");
                        await file.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                        if (offer.TailleGz > 0)
                            Progress = (int)Math.Min(99, existing * 100 / offer.TailleGz);
                        // Notifies at most about every 2 seconds to avoid flooding the interface.
                        if (sw.ElapsedMilliseconds > 2000) { Changed?.Invoke(); sw.Restart(); }
                    }
                }
            }

            // A package shorter than announced means the stream ended early; it is kept so a later
            // attempt resumes it.
            if (offer.TailleGz > 0 && new FileInfo(pack).Length != offer.TailleGz)
                throw new IOException("Téléchargement interrompu, il reprendra plus tard.");
            // Decompression, size counting, hashing and writing happen in a single pass over the
            // package.
            using (var input = File.OpenRead(pack))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = File.Create(partial))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[256 * 1024];
                long produced = 0;
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    produced += read;
                    // Aborts as soon as the output exceeds the announced size instead of
                    // decompressing an oversized payload to the end.
                    if (produced > offer.Taille) throw new InvalidDataException("Fichier plus gros qu'annoncé.");
                    hash.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }
                var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                // Both size and digest must match; on a mismatch the package is deleted so the
                // next attempt downloads it from scratch.
                if (produced != offer.Taille || digest != offer.Sha256)
                {
                    TryDelete(pack);
                    throw new InvalidDataException("Fichier corrompu (empreinte différente) : il sera téléchargé à nouveau.");
                }
            }
            // The signature covers version, digest and size rather than the bytes themselves, so
            // the digest check above ties it to this file.
            if (!VerifySignature(offer))
            {
                lock (Gate)
                {
                    // The bad digest is remembered, with at most 20 kept and the oldest dropped,
                    // so Offer never downloads it again.
                    if (!_state.SignaturesInvalides.Contains(offer.Sha256)) _state.SignaturesInvalides.Add(offer.Sha256);
                    if (_state.SignaturesInvalides.Count > 20) _state.SignaturesInvalides.RemoveAt(0);
                    Save();
                }
                TryDelete(pack); TryDelete(partial);
                throw new CryptographicException("Signature de l'éditeur invalide : version refusée.");
            }
            // The staged file appears only after full verification; overwriting replaces any stale
            // file with the same name.
            File.Move(partial, ReadyFile(offer.Version), true);
            TryDelete(pack);
            // Prete is set only after the file is in place, so a ready state from this path always
            // has its file.
            lock (Gate) { _state.Prete = offer; Save(); }
            ready = true;
            Log.Info($"Mise à jour {offer.Version} téléchargée et vérifiée : prête à installer.");
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Log.Warn("Téléchargement de la mise à jour : " + ex.Message);
            TryDelete(partial); // le gros fichier gardé est vérifié à chaque reprise
        }
        finally
        {
            Progress = null;
            lock (Gate)
            {
                _working = false;
                // Any failure, including a rejected signature, delays the next attempt by 3
                // minutes; a success leaves _nextAttempt as it was.
                if (!ready) _nextAttempt = DateTime.UtcNow.AddMinutes(3);
            }
            Changed?.Invoke();
        }
    }

    /// <summary>Signature ECDSA de l'éditeur, liée au numéro de version, à l'empreinte et à la taille.</summary>
    static bool VerifySignature(UpdateOffer o)
    {
        try
        {
            // The payload is four lines: a fixed prefix, the version, the lowercase digest and the
            // size in invariant digits, e.g. "bootheo-maj\n1.4.2\n<64 hex>\n52428800".
            var payload = Encoding.UTF8.GetBytes(
                $"bootheo-maj\n{o.Version}\n{o.Sha256.ToLowerInvariant()}\n{o.Taille.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            using var key = ECDsa.Create();
            key.ImportFromPem(PublicKeyPem.AsSpan());
            // The signature must be base64 text of a DER-encoded ECDSA signature over the SHA-256
            // of the payload.
            return key.VerifyData(payload, Convert.FromBase64String(o.Signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex)
        {
            // Bad base64, a key import error or any other exception counts as an invalid
            // signature.
            Log.Warn("Vérification de la signature impossible : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// With keep "1.4.2", "Bootheo-1.4.2.exe.gz.part" stays but "Bootheo-1.4.20.exe" goes, because
    /// the prefix ends with a dot; the backup and rescue copies do not match "Bootheo-*", and
    /// errors are ignored.
    /// </summary>
    static void CleanupOtherDownloads(string keep)
    {
        try
        {
            foreach (var file in Directory.GetFiles(Dir, "Bootheo-*"))
                if (!Path.GetFileName(file).StartsWith($"Bootheo-{keep}.", StringComparison.Ordinal))
                    TryDelete(file);
        }
        catch { }
    }

    // ---- Installation : la copie de sauvegarde du programme est lancée comme installateur ;
    // elle reçoit le processus à attendre, le fichier à remplacer, la nouvelle version et la copie de secours.

    static string CurrentExe()
    {
        var exe = Environment.ProcessPath;
        // Refuses when the process was not started from an .exe or runs under the dotnet host,
        // since there is then no single executable to copy and replace.
        if (string.IsNullOrEmpty(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Mise à jour impossible : le logiciel n'a pas été lancé depuis Bootheo.exe.");
        var dir = Path.GetDirectoryName(exe)!;
        // Tests write access by creating and deleting a small file next to the executable, because
        // replacing it later needs that right.
        var test = Path.Combine(dir, ".bootheo-maj-test");
        try { File.WriteAllText(test, "ok"); File.Delete(test); }
        catch { throw new InvalidOperationException($"Mise à jour impossible : le dossier {dir} est protégé en écriture. Déplacez Bootheo.exe sur le bureau ou dans C:\\Bootheo."); }
        return exe;
    }

    /// <summary>Installe la version prête puis redémarre, après un double contrôle du fichier.</summary>
    public static void StartInstall(string version, string reason)
    {
        UpdateOffer offer;
        lock (Gate)
        {
            // Only the version recorded as ready can be installed.
            offer = _state.Prete ?? throw new InvalidOperationException("Aucune mise à jour prête.");
            if (offer.Version != version) throw new InvalidOperationException($"La version {version} n'est pas encore téléchargée.");
        }
        var staged = ReadyFile(version);
        if (!File.Exists(staged)) throw new FileNotFoundException("Fichier de mise à jour introuvable, il sera téléchargé à nouveau.");
        // Double contrôle avant de toucher au programme installé : empreinte + signature.
        string digest;
        // Re-hashes the staged file just before use, since it may have changed on disk after the
        // download.
        using (var input = File.OpenRead(staged)) digest = Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
        if (digest != offer.Sha256 || !VerifySignature(offer))
        {
            // On a mismatch the staged file and the ready state are dropped, so a later offer
            // starts a fresh download.
            TryDelete(staged);
            lock (Gate) { _state.Prete = null; Save(); }
            throw new InvalidDataException("Fichier de mise à jour abîmé : il sera téléchargé à nouveau.");
        }

        var exe = CurrentExe();
        // The running executable becomes the backup, which is both the rollback target and the
        // program started as installer below.
        File.Copy(exe, BackupExe, true);
        // Records the running version as the one a rollback would return to.
        lock (Gate) { _state.Precedente = App.Version; Save(); }

        // The installer gets this executable as target, the staged file as new version and the
        // backup as rescue; nothing here ends the current process, whose id is passed for the
        // installer to wait on.
        LaunchWatchdog(exe, staged, version, BackupExe);
        Log.Info($"Installation de la version {version} ({reason}) : le logiciel va redémarrer.");
    }

    /// <summary>Revient à la version précédente conservée. Même mécanisme qu'une installation.</summary>
    public static void StartRollback(string reason)
    {
        string target;
        lock (Gate)
        {
            // Needs both a recorded previous version and, just below, its backup file.
            target = _state.Precedente ?? throw new InvalidOperationException("Aucune version précédente gardée sur cette borne.");
        }
        if (!File.Exists(BackupExe)) throw new FileNotFoundException("La version précédente n'est plus sur cette borne.");
        var exe = CurrentExe();
        // The current executable is saved as the rescue copy passed to the installer; Init deletes
        // it on the next start.
        File.Copy(exe, RescueExe, true);
        lock (Gate)
        {
            // The running version is refused so it is neither downloaded nor installed
            // automatically again, and clearing Precedente allows only one step back.
            if (!_state.Refusees.Contains(App.Version)) _state.Refusees.Add(App.Version);
            _state.Precedente = null; // un seul retour possible
            _state.DernierResultat = $"Retour à la version {target} demandé le {DateTime.Now:dd/MM/yyyy à HH:mm} (version {App.Version} écartée).";
            Save();
        }
        // The backup is both the program started and the new file, with the current executable as
        // target.
        LaunchWatchdog(exe, BackupExe, target, RescueExe);
        Log.Info($"Retour à la version {target} ({reason}) : le logiciel va redémarrer.");
    }

    static void LaunchWatchdog(string target, string newExe, string version, string rescue)
    {
        // The backup copy is always the program started, whatever newExe is, and ArgumentList
        // passes each path as its own argument even when it contains spaces.
        var psi = new ProcessStartInfo(BackupExe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Dir,
        };
        foreach (var a in new[] { "--installer-maj", "--pid", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--cible", target, "--nouveau", newExe, "--version", version, "--secours", rescue })
            psi.ArgumentList.Add(a);
        // The Process handle is disposed at once; the started program keeps running on its own.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Lancement de l'installation impossible.");
    }

    /// <summary>Vérification périodique auprès du serveur de licences : 2 min après le démarrage,
    /// puis toutes les 6 h.</summary>
    public static void StartLicenceChannel()
    {
        // Runs forever on a thread-pool task; a failed check is logged and the 6-hour wait still
        // follows, and each call starts another loop.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(2));
            for (; ; )
            {
                try
                {
                    await CheckLicenceChannelAsync();
                }
                catch (Exception ex)
                {
                    Log.Warn("Recherche de mise à jour : " + ex.Message);
                }
                await Task.Delay(TimeSpan.FromHours(6));
            }
        });
    }

    /// <summary>En mode distance associé, c'est le tableau de bord qui pilote les mises à jour.</summary>
    static bool FleetManaged => App.Config.Distance.Actif && App.Config.Distance.Paired;

    /// <summary>Appelé depuis « Mise à jour » : vérifie maintenant.</summary>
    public static async Task<string> CheckNowAsync()
    {
        if (FleetManaged)
        {
            // Nudges the remote link, waits 4 seconds, then reports the stored offer, which may
            // still date from before the nudge.
            App.Remote?.Kick();
            await Task.Delay(TimeSpan.FromSeconds(4));
            if (App.Remote?.Online != true) return "Tableau de bord injoignable : vérifiez la connexion internet.";
            var offer = Available;
            return offer is null ? "Le logiciel est à jour." : $"Version {offer.Version} disponible.";
        }
        return await CheckLicenceChannelAsync();
    }

    /// <summary>Serveur de licences : canal propre du logiciel, réservé aux bornes avec licence.
    /// Renvoie le message à montrer.</summary>
    static async Task<string> CheckLicenceChannelAsync()
    {
        // Under fleet management this channel stays silent and returns an empty message.
        if (FleetManaged) return "";
        var licence = Licensing.Current;
        if (licence is null) return "Les mises à jour automatiques sont réservées aux bornes avec une licence active.";
        var baseUrl = App.Config.ServeurLicences.TrimEnd('/');
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // Sends the licence key, machine id and running version as JSON.
            var body = JsonSerializer.Serialize(new { cle = licence.Cle, id = Licensing.MachineId, version = App.Version });
            using var response = await http.PostAsync(
                $"{baseUrl}/api/maj-licence.php", new StringContent(body, Encoding.UTF8, "application/json"));
            var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync());
            // A non-ok answer shows the server's message, or else the HTTP status, and leaves the
            // stored offer untouched.
            if (answer?["ok"]?.GetValue<bool>() != true)
                return answer?["message"]?.GetValue<string>()
                    ?? $"Serveur de mises à jour : erreur {(int)response.StatusCode}.";
            // A missing or invalid offer is passed as null, which clears an offer recorded for the
            // "licence" channel.
            var offer = Parse(answer["mise_a_jour"], baseUrl);
            Offer(offer, "licence");
            return offer is not null ? $"Version {offer.Version} disponible." : "Le logiciel est à jour.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network errors, timeouts and malformed JSON become a connection message; other
            // exceptions propagate to the caller.
            return "Serveur de mises à jour injoignable : vérifiez la connexion internet.";
        }
    }

    /// <summary>État pour le diagnostic.</summary>
    public static Dictionary<string, object?> Report()
    {
        // "prete" and "precedente" appear only when their files exist, matching IsReady and
        // PreviousVersion.
        lock (Gate) return new Dictionary<string, object?>
        {
            ["mode"] = App.Config.Maj.Mode,
            ["disponible"] = _state.Offre?.Version,
            ["prete"] = _state.Prete is not null && File.Exists(ReadyFile(_state.Prete.Version)) ? _state.Prete.Version : null,
            ["telechargement"] = Progress,
            ["erreur"] = LastError.Length > 0 ? LastError : null,
            ["precedente"] = _state.Precedente is not null && File.Exists(BackupExe) ? _state.Precedente : null,
            ["dernier_resultat"] = _state.DernierResultat,
            ["refusees"] = _state.Refusees.ToArray(),
        };
    }

    /// <summary>
    /// A version that cannot be parsed is never newer; parts compare as numbers, so "1.10.0" is
    /// newer than "1.9.9".
    /// </summary>
    public static bool IsNewer(string a, string b)
        => Version.TryParse(a, out var va) && Version.TryParse(b, out var vb) && va > vb;

    static void Save()
    {
        // Every caller holds Gate; errors are logged rather than thrown, so the file on disk can
        // lag the state in memory.
        try { Json.Save(StateFile, _state); }
        catch (Exception ex) { Log.Warn("Enregistrement de l'état des mises à jour impossible : " + ex.Message); }
    }

    static void TryDelete(string path)
    {
        // Missing files and delete errors are both ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Offre is the latest announced offer and Prete the verified staged one; they can name
    /// different versions.
    /// </summary>
    sealed class State
    {
        public UpdateOffer? Offre { get; set; }
        public UpdateOffer? Prete { get; set; }
        /// <summary>Version remplacée si le retour a lieu (une seule).</summary>
        public string? Precedente { get; set; }
        public string? DernierResultat { get; set; }
        /// <summary>Canal qui a annoncé l'offre : une vérification du serveur de licences
        /// n'efface pas une offre venue de la flotte.</summary>
        public string? Canal { get; set; }
        /// <summary>
        /// Ordered oldest first, which is what lets Init trim it to the last 20.
        /// </summary>
        public List<string> Refusees { get; set; } = new();
        /// <summary>
        /// Digests whose signature failed, capped at 20 by DownloadAsync with the oldest removed
        /// first.
        /// </summary>
        public List<string> SignaturesInvalides { get; set; } = new();
    }
}
