/*
 * Checks the companion pairing helpers: which tokens are valid, that Pair's challenge is the
 * lowercase hex SHA-256 of the UTF-8 secret, and how ConnectUri escapes its two query values.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ArcheAgeLive.Tests;

public class AccountTests
{
    [Fact]
    public void PairingRulesMatchWhatConnectExpects()
    {
        // A token of 77 characters; uppercasing it or dropping its last character must each make
        // it invalid.
        var token = "olm_" + new string('a', 36) + "-" + new string('0', 36);
        Assert.True(CompanionAccount.Valid(token));
        Assert.False(CompanionAccount.Valid(token.ToUpperInvariant()));
        Assert.False(CompanionAccount.Valid(token[..^1]));
        Assert.False(CompanionAccount.Valid(null));

        var (state, secret, challenge) = CompanionAccount.Pair();
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret))), challenge);
        Assert.NotEqual(state, secret);

        var uri = CompanionAccount.ConnectUri("a b", "c&d");
        Assert.Equal("?meter_connect=a%20b&meter_challenge=c%26d", uri.Query);
        Assert.Equal("#companion", uri.Fragment);
    }
}
