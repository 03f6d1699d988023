/*
 * Runs a self-check of the update path in a scratch folder under root and returns how many checks
 * passed. It signs manifests with a fresh P-256 key and checks that Updates.Verify accepts the
 * genuine envelope and rejects each altered one. It then builds zip fixtures for Extract, sizes
 * and hashes a package for CheckPackage, and probes ValidateTarget, Coordinator quiescing,
 * CopyBounded and label previews. The local Check and Expect increment a shared counter, and the
 * first failure throws. result.json is written only after every check has passed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace AllaZo;

public static class UpdateSmoke
{
    public static int Run(string root)
    {
        Directory.CreateDirectory(root);
        int count = 0;
        // The key lives only for this run, and its public half is passed to Verify as PEM.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The unchanged manifest's size and hash do not describe any package built here, so it
        // later serves as the mismatching manifest for CheckPackage.
        var m = new UpdateManifest(
            "garmevex-local-print-win-x64",
            "0.7.3",
            "https://updates.example/extension-lab/local-program-update/packages/0.7.3.zip",
            new string('a', 64), 2000,
            now.ToString("O"), now.AddDays(30).ToString("O"));
        byte[] envelope = Envelope(m);
        // Record equality compares every field, so Verify must return the manifest unchanged.
        Check(Updates.Verify(envelope, key.ExportSubjectPublicKeyInfoPem()) == m);
        Expect(() => Updates.Verify(envelope, null));
        // Flip one bit in a copy of the serialized envelope; the signature or parsing must then
        // fail.
        byte[] bad = (byte[])envelope.Clone();
        bad[50] ^= 1;
        Expect(() => Updates.Verify(bad, key.ExportSubjectPublicKeyInfoPem()));
        // Each variant is re-signed with the valid key, so only a content rule can reject it:
        // plain http, another channel, expired, published two days ahead, an oversized package or
        // a version with path segments.
        Expect(() => Updates.Verify(Envelope(m with { Url = "http://evil.test/package.zip" }),
            key.ExportSubjectPublicKeyInfoPem()));
        Expect(() => Updates.Verify(Envelope(m with { Channel = "other" }),
            key.ExportSubjectPublicKeyInfoPem()));
        Expect(() => Updates.Verify(Envelope(m with { Expires = now.AddDays(-1).ToString("O") }),
            key.ExportSubjectPublicKeyInfoPem()));
        Expect(() => Updates.Verify(Envelope(m with { Published = now.AddDays(2).ToString("O") }),
            key.ExportSubjectPublicKeyInfoPem()));
        Expect(() => Updates.Verify(Envelope(m with { Size = 400000000 }),
            key.ExportSubjectPublicKeyInfoPem()));
        Expect(() => Updates.Verify(Envelope(m with { Version = "../1" }),
            key.ExportSubjectPublicKeyInfoPem()));

        // A package needs the program's files and at least three entries to be accepted, as the
        // "missing" case shows.
        string [] required = ["VallaLix.exe", "VallaLix.exe.config", "System.Text.Json.dll"];
        string valid = Package("flat", required);
        Updates.Extract(valid, Path.Combine(root, "flat"));
        Check(File.Exists(Path.Combine(root, "flat", required[0])));
        // A second extraction into the now populated folder must fail.
        Expect(() => Updates.Extract(valid, Path.Combine(root, "flat")));
        string nested = Package("nested", [.. required, "ru/messages.resources.dll"]);
        Updates.Extract(nested, Path.Combine(root, "nested"));
        Check(File.Exists(Path.Combine(root, "nested", "ru", "messages.resources.dll")));
        // Rejected entries: one escaping the folder, one duplicating the exe name in a different
        // case, and one with a colon in its name.
        Expect(() => Updates.Extract(Package("traversal", [.. required, "../escape.exe"]),
            Path.Combine(root, "traversal")));
        Expect(() => Updates.Extract(Package("duplicate", [.. required, "vallalix.EXE"]),
            Path.Combine(root, "duplicate")));
        Expect(() => Updates.Extract(Package("stream", [.. required, "a:stream"]),
            Path.Combine(root, "stream")));
        // Three entries without the required files must fail as well.
        Expect(() => Updates.Extract(Package("missing", ["a", "b", "c"]),
            Path.Combine(root, "missing")));
        // The stream is opened only to hash the package; CheckPackage is given the real length and
        // the lowercase hex SHA-256.
        long packageSize = new FileInfo(valid).Length;
        using (var s = File.OpenRead(valid)) {
            Updates.CheckPackage(valid, m with {
                Size = packageSize,
                Sha256 = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant()
            });
            Check(true);
        }
        Expect(() => Updates.CheckPackage(valid, m));

        // The target holds the exe and config, so staging outside it is accepted, while staging
        // inside it or using the drive root as the target is rejected.
        string target = Path.Combine(root, "target");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, required[0]), "old");
        File.WriteAllText(Path.Combine(target, required[1]), "old");
        Updates.ValidateTarget(target, Path.Combine(root, "stage"));
        Check(true);
        Expect(() => Updates.ValidateTarget(target, Path.Combine(target, "nested")));
        Expect(() => Updates.ValidateTarget(Path.GetPathRoot(target)!, root));

        // Settings saves and updater quiescing share one coordinator.
        var store = new StateStore(Path.Combine(root, "data"));
        // The token is compared after Resume to show that quiescing leaves the pairing state
        // unchanged.
        var coordinator = new Coordinator(store, null);
        var token = coordinator.State.PairToken;
        coordinator.Quiesce("starting");
        // While quiesced, Accept answers "busy" before judging the card; after Resume the same
        // empty card is judged and answers "rejected".
        Check(coordinator.Accept(new VirtualCard(), false) == "busy");
        coordinator.Resume();
        Check(coordinator.State.PairToken == token);
        Check(coordinator.Accept(new VirtualCard(), false) == "rejected");
        // Bounded body copy accepts its exact cap and refuses short or oversized bodies.
        using (var sourceExact = new MemoryStream([1, 2, 3]))
        using (var exactTarget = new MemoryStream()) {
            // Three bytes against a cap of 3 pass; one byte against 2 is short and two bytes
            // against 1 are oversized.
            Updates.CopyBounded(sourceExact, exactTarget, 3, CancellationToken.None,
                TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
            Check(exactTarget.Length == 3);
        }
        Expect(() => Updates.CopyBounded(new MemoryStream([1]), new MemoryStream(),
            2, CancellationToken.None, TimeSpan.FromSeconds(1)).GetAwaiter().GetResult());
        Expect(() => Updates.CopyBounded(new MemoryStream([1, 2]), new MemoryStream(),
            1, CancellationToken.None, TimeSpan.FromSeconds(1)).GetAwaiter().GetResult());
        // A stalled peer must hit the per-read deadline.
        Expect(() => Updates.CopyBounded(new SlowUpdateStream(), new MemoryStream(),
            2, CancellationToken.None, TimeSpan.FromMilliseconds(30)).GetAwaiter().GetResult());
        var card = new VirtualCard {
            Cell = "26-1",
            Barcode = "61305972-0133-1",
            CodeKind = "product_barcode",
            BarcodeSource = "request_and_response"
        };
        // Both label formats render and keep the product barcode.
        foreach (var size in new[] { (40, 30), (30, 20) }) {
            // Width and height come from each tuple, giving 40x30 and 30x20 labels whose previews
            // are saved as PNGs under root.
            card.LabelSettings.Width = size.Item1;
            card.LabelSettings.Height = size.Item2;
            using var bitmap = Labels.Preview(card, 203);
            bitmap.Save(Path.Combine(root, $"confirmed-{size.Item1}x{size.Item2}.png"));
            Check(BarcodePolicy.HasProductBarcode(card));
        }
        // Reached only when every check has passed, so ok is always written as true here.
        File.WriteAllText(Path.Combine(root, "result.json"), JsonSerializer.Serialize(new {
            ok = true,
            checks = count,
            skipped = false
        }));
        return count;

        // The counter grows only on success, so a failure message holds the number of checks
        // passed before it.
        void Check(bool ok)
        {
            if (!ok) throw new Exception("Update check " + count);
            count++;
        }

        // Any exception counts as the expected rejection; a call that returns normally ends the
        // run.
        void Expect(Action action)
        {
            try { action(); }
            catch { count++; return; }
            throw new Exception("Accepted invalid update " + count);
        }

        // The manifest's UTF-8 JSON is signed with ECDSA over SHA-256 in DER form, and both are
        // wrapped in base64 inside a serialized SignedUpdate.
        byte[] Envelope(UpdateManifest manifest)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
            var signed = new SignedUpdate(
                Convert.ToBase64String(payload),
                Convert.ToBase64String(key.SignData(
                    payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
            return JsonSerializer.SerializeToUtf8Bytes(signed);
        }

        string Package(string name, string[] files)
        {
            // Each entry holds the text "fixture", so only names and layout differ between
            // packages.
            var path = Path.Combine(root, name + ".zip");
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var file in files)
                    using (var writer = new StreamWriter(archive.CreateEntry(file).Open()))
                        writer.Write("fixture");
            return path;
        }
    }
}

/// <summary>
/// Simulates a peer that never sends data: the array ReadAsync waits until its token is cancelled,
/// and the synchronous members throw.
/// </summary>
public sealed class SlowUpdateStream : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => 0;
    public override long Position { get => 0; set => throw new NotSupportedException(); }
    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count,
        CancellationToken cancellationToken)
    {
        // Only cancellation ends this wait, and it ends by throwing, so a caller's per-read
        // deadline must cancel the token.
        await Task.Delay(Timeout.Infinite, cancellationToken);
        return 0;
    }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
