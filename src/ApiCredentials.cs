/*
 * Credentials record: key, secret, passphrase and simulated-mode flag.
 */
namespace OkxGridTrader;

public sealed record ApiCredentials(string ApiKey, string SecretKey, string Passphrase, bool Simulated);
