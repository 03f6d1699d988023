/*
 * Checks signed subscription leases and supplies helpers for the licensing flow. Keys, proofs and
 * the machine identity are reduced to lowercase SHA-256 hex, and VerifyHashes pins the signing key
 * by fingerprint, checks the RSA signature over the decoded lease, and then matches the lease JSON
 * against those hashes and the current time. Failures are raised as LicenseException carrying a
 * short code, which Message maps to user-facing text. LicenseServiceOptions holds injectable
 * dependencies: HTTP handler, device source, clocks and fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.ComponentModel;
using System.Runtime.Versioning;
using Microsoft.Win32;
namespace AllaZo;
/// <summary>
/// TrustedFingerprint is hex SHA-256 of the signing key's SubjectPublicKeyInfo and is what the
/// one-argument VerifyWorkerPermit passes on.
/// </summary>
public static class LicenseProtocol{public const string Server="https://print-test.example";public const string TrustedFingerprint="47256996c8486f2168e6db62151571c35225b1c1ef11b67cf44837731267b93b";
/// <summary>
/// Always yields 64 lowercase hex characters, the exact form VerifyHashes demands for device, key
/// and proof hashes.
/// </summary>
public static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
/// <summary>
/// Forty-three characters is the unpadded base64url length of 32 bytes. \A and \z anchor the whole
/// string, so a trailing newline fails. Null returns false.
/// </summary>
public static bool ValidKey(string value)=>value is not null&&Regex.IsMatch(value,@"\ACELL-[A-Za-z0-9_-]{43}\z");
public static bool ValidSecret(string value)=>value is not null&&Regex.IsMatch(value,@"\A[A-Za-z0-9_-]{43}\z");
/// <summary>
/// IdnHost compares the punycode form of the host. Any scheme, host, port, user-info or path
/// mismatch throws invalid_response. On success the normalized AbsoluteUri is returned.
/// </summary>
public static string AccountUrl(string value){if(!Uri.TryCreate(value,UriKind.Absolute,out var u)||u.Scheme!="https"||u.IdnHost!="cabinet.example"||!u.IsDefaultPort||u.UserInfo.Length!=0||!u.AbsolutePath.StartsWith("/account/",StringComparison.Ordinal))throw new LicenseException("invalid_response");return u.AbsoluteUri;}
/// <summary>
/// The 64-bit registry view gives a 32-bit process the same key. Only the hash of the value leaves
/// this method. Every failure, including a missing value, becomes device_error.
/// </summary>
public static string CurrentWindowsDevice(){try{using var k=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");var v=k?.GetValue("MachineGuid")?.ToString();return string.IsNullOrEmpty(v)?throw new LicenseException("device_error"):Hash(v);}catch{throw new LicenseException("device_error");}}
/// <summary>
/// Hashes the raw key and proof so they can be compared with the lease's key_hash and proof_hash.
/// </summary>
public static LicenseClaim Verify(string lease,string signature,string publicKey,string device,string key,string proof,string fingerprint,DateTimeOffset now)=>VerifyHashes(lease,signature,publicKey,device,Hash(key),Hash(proof),fingerprint,now);
public static LicenseClaim VerifyWorkerPermit(LicenseWorkerPermit value)=>value is null?throw new LicenseException("invalid_response"):VerifyWorkerPermit(value,CurrentWindowsDevice(),TrustedFingerprint,DateTimeOffset.UtcNow);
/// <summary>
/// A permit already carries hashes, so it skips hashing. This overload lets callers supply device,
/// fingerprint and time.
/// </summary>
public static LicenseClaim VerifyWorkerPermit(LicenseWorkerPermit value,string device,string fingerprint,DateTimeOffset now)=>value is null?throw new LicenseException("invalid_response"):VerifyHashes(value.Lease,value.Signature,value.PublicKey,device,value.KeyHash,value.ProofHash,fingerprint,now);
/// <summary>
/// Size caps apply before decoding. Device and hashes must be lowercase because they are compared
/// ordinally with lease fields. The key needs at least 2048 bits and a fixed-time fingerprint
/// match. JSON is parsed only after the signature passes. checked_at may lead now by up to 60 s,
/// and the lease may last at most 12 h: checked_at 1000 with expires_at 44200 passes (43200 s),
/// while 44201 fails. A null pvz_name becomes empty. Missing or mistyped properties and decoding
/// errors become invalid_response, and LicenseException is rethrown unchanged.
/// </summary>
static LicenseClaim VerifyHashes(string lease,string signature,string publicKey,string device,string keyHash,string proofHash,string fingerprint,DateTimeOffset now)
{try{if(string.IsNullOrEmpty(lease)||lease.Length>20000||string.IsNullOrEmpty(signature)||signature.Length>2000||string.IsNullOrEmpty(publicKey)||publicKey.Length>10000||!Regex.IsMatch(fingerprint??"",@"\A[a-fA-F0-9]{64}\z")||!Regex.IsMatch(device??"",@"\A[a-f0-9]{64}\z")||!Regex.IsMatch(keyHash??"",@"\A[a-f0-9]{64}\z")||!Regex.IsMatch(proofHash??"",@"\A[a-f0-9]{64}\z"))throw new LicenseException("invalid_response");using var rsa=RSA.Create();rsa.ImportFromPem(publicKey);if(rsa.KeySize<2048||!CryptographicOperations.FixedTimeEquals(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()),Convert.FromHexString(fingerprint)))throw new LicenseException("invalid_signature");var bytes=Convert.FromBase64String(lease);if(!rsa.VerifyData(bytes,Convert.FromBase64String(signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new LicenseException("invalid_signature");using var d=JsonDocument.Parse(bytes);var r=d.RootElement;var checkedAt=r.GetProperty("checked_at").GetInt64();var expiresAt=r.GetProperty("expires_at").GetInt64();var unixNow=now.ToUnixTimeSeconds();if(r.GetProperty("product").GetString()!="cell-print-commercial"||!r.GetProperty("valid").GetBoolean()||r.GetProperty("device").GetString()!=device||r.GetProperty("key_hash").GetString()!=keyHash||r.GetProperty("proof_hash").GetString()!=proofHash||checkedAt>unixNow+60||checkedAt<0||expiresAt<=unixNow||expiresAt<=checkedAt||expiresAt-checkedAt>12L*3600L)throw new LicenseException("invalid_response");var pvz=r.GetProperty("pvz_name").GetString()??"";if(pvz.Length>160||pvz.Any(char.IsControl))throw new LicenseException("invalid_response");return new LicenseClaim(pvz,checkedAt,expiresAt);}catch (LicenseException) {throw;} catch (Exception ex) when (ex is ArgumentException||ex is CryptographicException||ex is FormatException||ex is JsonException||ex is InvalidOperationException||ex is KeyNotFoundException){throw new LicenseException("invalid_response");}}
/// <summary>
/// Unknown codes, including null, fall to the generic check-failed message.
/// </summary>
public static string Message(string code)=>code switch{"active"=>"Подписка активна. Печать разрешена.","offline"=>"Нет связи с сервером подписки. Действует остаток ранее проверенного допуска.","checking"=>"Проверяем подписку через интернет.","unlinked"=>"Подключите личный кабинет или введите ранее выданную лицензию CELL.","pending"=>"Подтвердите подключение этого компьютера в личном кабинете.","payment_required"=>"Подписка не активна. Проверьте оплату или продлите срок в личном кабинете.","expired"=>"Допуск печати истёк. Проверьте подписку через интернет.","rejected"=>"Лицензия отклонена. Проверьте срок, ключ и привязку компьютера в кабинете.","clock_changed"=>"Изменилось время Windows. Нужна новая проверка подписки через интернет.","invalid_signature"=>"Подпись допуска не принадлежит доверенному серверу. Печать остановлена.","invalid_response"=>"Сервер вернул неподтверждённый допуск. Сохраните ZIP поддержки.","storage_error"=>"Не удалось сохранить подключение подписки. Проверьте диск и права доступа.","credentials_unreadable"=>"Не удалось прочитать сохранённое подключение подписки. Обратитесь в поддержку.","device_error"=>"Не удалось определить компьютер Windows. Обратитесь в поддержку.","legacy_unreadable"=>"Старое подключение не удалось перенести. Подключите кабинет или введите лицензию CELL.","link_expired"=>"Ссылка подключения истекла. Подключите кабинет заново.","online_required"=>"При запуске нужна проверка подписки через интернет.","disposed"=>"Проверка подписки завершена.",_=>"Не удалось проверить подписку. Проверьте интернет и повторите проверку."};
}
/// <summary>
/// TrustedFingerprint defaults to the pinned constant. Other members stay null unless set.
/// </summary>
public sealed class LicenseServiceOptions{public HttpMessageHandler? Handler{get;init;}public Func<string>? Device{get;init;}public Func<DateTimeOffset>? UtcNow{get;init;}public Func<double>? MonotonicSeconds{get;init;}public string? TrustedFingerprint{get;init;}=LicenseProtocol.TrustedFingerprint;public string[]? LegacyPaths{get;init;}}
