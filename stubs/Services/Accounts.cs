// Stand-in for the user and org records behind the sign-in service, the agent server and the
// Core API: the accounts file, loaded at start, and the store the three look accounts up in.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalnoRel.Services;

/// <summary>The accounts file: orgs by id and the accounts that can sign in.</summary>
internal sealed class AccountsFile
{
    public Dictionary<string, Org> Orgs { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
}

internal sealed class Org
{
    public string DisplayName { get; set; } = "";
    public int SeatCount { get; set; }
    public bool VoiceEnabled { get; set; }
}

internal sealed class UserSettings
{
    public string VoiceLanguage { get; set; } = "";
    public bool AutoApproveTools { get; set; }
}

/// <summary>One account from the file, plus what the services keep for it in memory (activation,
/// settings, usage counts, the current chat).</summary>
internal sealed class Account
{
    public string Email { get; set; } = "";
    public string GivenName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string? OrgId { get; set; }
    public string Zone { get; set; } = "";
    public List<string> Permissions { get; set; } = new();
    public bool Activated { get; set; }
    public UserSettings Settings { get; set; } = new();

    [JsonIgnore] public string Sub => "local|" + Email;
    [JsonIgnore] public long Messages { get; set; }
    [JsonIgnore] public double Credits { get; set; }
    [JsonIgnore] public string ChatId { get; set; } = Ids.New("chat");
    /// <summary>The current chat's texts (user messages and answers), for compaction.</summary>
    [JsonIgnore] public List<string> Transcript { get; } = new();
}

internal sealed class AccountStore
{
    public static readonly JsonSerializerOptions FileJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly AccountsFile _file;

    private AccountStore(AccountsFile file) => _file = file;

    public IReadOnlyList<Account> Accounts => _file.Accounts;

    /// <summary>The account chosen with the console line <c>login &lt;email&gt;</c>.</summary>
    public Account? ConsoleChoice { get; set; }

    public static AccountStore Load(string path)
    {
        var file = JsonSerializer.Deserialize<AccountsFile>(File.ReadAllText(path), FileJson)
            ?? throw new InvalidDataException($"{path}: empty accounts file");
        if (file.Accounts.Count == 0)
            throw new InvalidDataException($"{path}: no accounts");
        foreach (var a in file.Accounts)
            if (a.OrgId is { Length: > 0 } org && !file.Orgs.ContainsKey(org))
                throw new InvalidDataException($"{path}: {a.Email} names unknown org {org}");
        return new AccountStore(file);
    }

    public Account? FindByEmail(string email) =>
        _file.Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public Account? FindBySub(string? sub) => _file.Accounts.FirstOrDefault(a => a.Sub == sub);

    public Org? OrgOf(Account account) =>
        account.OrgId is { Length: > 0 } id && _file.Orgs.TryGetValue(id, out var org) ? org : null;
}
