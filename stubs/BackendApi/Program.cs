// Stand-in for the back-end API of the organisation's main password server, which holds the directory (Active
// Directory) and the MFA providers (RADIUS, RSA SecurID, AuthAnvil, Duo, SafeNet). It keeps its directory in a JSON
// file, read at each call so that users can be added while it runs, and does the work on it for real. Its licence
// check always refuses.
//   dotnet BackendApi.dll --urls http://127.0.0.1:5085 --directory <file.json> --apikey <key>
// The directory file maps DOMAIN\name to a user:
//   { "CORP\\alice": { "Password": "...", "Locked": false,
//       "Providers": { "RADIUS": { "UserName": "alice", "Code": "123456" } },
//       "DuoDevices": [ { "Name": "phone1", "Approves": true } ], "DuoPasscodes": [ "123456" ] } }
// Duo SMS passcodes that it sends are appended to outbox.txt beside that file.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var directoryFile = Path.GetFullPath(app.Configuration["directory"] ?? "directory.json");
var outboxFile = Path.Combine(Path.GetDirectoryName(directoryFile), "outbox.txt");
var apiKey = app.Configuration["apikey"] ?? "";
var json = new JsonSerializerOptions { WriteIndented = true };
var gate = new object();
var transactions = new ConcurrentDictionary<string, (string DuoUser, string Device)>();
var smsPasscodes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

Dictionary<string, DirectoryUser> Load() => File.Exists(directoryFile)
    ? new Dictionary<string, DirectoryUser>(JsonSerializer.Deserialize<Dictionary<string, DirectoryUser>>(File.ReadAllText(directoryFile)), StringComparer.OrdinalIgnoreCase)
    : new Dictionary<string, DirectoryUser>(StringComparer.OrdinalIgnoreCase);

// The user whose account at that provider has that user name.
DirectoryUser ProviderUser(Dictionary<string, DirectoryUser> users, string provider, string name) =>
    users.Values.FirstOrDefault(u => u.Providers.TryGetValue(provider, out var account) && string.Equals(account.UserName, name, StringComparison.OrdinalIgnoreCase));

Reply Yes() => new(true, "", "");
Reply No(string reason) => new(false, reason, "");

// Each action reads the posted form and answers a reply; the directory is read, and written back when the action
// changed it, under one lock.
void Action(string name, Func<IFormCollection, Dictionary<string, DirectoryUser>, Reply> work) =>
    app.MapPost("/api/" + name, async (HttpRequest request) =>
    {
        if (request.Headers["APIKey"] != apiKey) return Results.Json(No("Invalid API key"), json);
        var form = await request.ReadFormAsync();
        lock (gate)
        {
            var users = Load();
            var before = JsonSerializer.Serialize(users, json);
            var reply = work(form, users);
            var after = JsonSerializer.Serialize(users, json);
            if (after != before) File.WriteAllText(directoryFile, after);
            return Results.Json(reply, json);
        }
    });

Action("CheckLicense", (f, users) => No("No valid licence is registered"));
Action("RegistrationKeyNoLicenses", (f, users) => No("No valid licence is registered"));

Action("IsAuthenticated", (f, users) =>
    users.TryGetValue(f["UserName"], out var user) && user.Password == f["Password"] ? Yes() : No("Incorrect user name or password"));

Action("IsAccountLocked", (f, users) => users.TryGetValue(f["UserName"], out var user) && user.Locked ? Yes() : No("Account is not locked"));

Action("UnlockUserAccount", (f, users) =>
{
    if (!users.TryGetValue(f["UserName"], out var user)) return No("User not found");
    user.Locked = false;
    return Yes();
});

Action("ResetPassword", (f, users) =>
{
    if (!users.TryGetValue(f["UserName"], out var user)) return No("User not found");
    if (user.Password == f["Password"]) return No("The new password must differ from the current password");
    user.Password = f["Password"];
    return Yes();
});

Action("Verify", (f, users) =>
{
    var user = ProviderUser(users, f["Provider"], f["UserName"]);
    if (user == null) return No(f["Provider"] + " user not found");
    return user.Providers[f["Provider"]].Code == f["Code"] ? Yes() : No("Incorrect passcode");
});

Action("DuoDevices", (f, users) =>
{
    var user = ProviderUser(users, "Duo", f["UserName"]);
    return user == null ? No("Duo user not found") : new Reply(true, string.Join("|", user.DuoDevices.Select(d => d.Name)), "");
});

// A push or a phone call goes to the device and is answered as that device is set to answer.
Reply StartTransaction(IFormCollection f, Dictionary<string, DirectoryUser> users)
{
    var user = ProviderUser(users, "Duo", f["UserName"]);
    if (user == null || !user.DuoDevices.Any(d => d.Name == f["Device"])) return No("Duo device not found");
    var id = Guid.NewGuid().ToString("N");
    transactions[id] = (f["UserName"], f["Device"]);
    return new Reply(true, id, "");
}
Action("DuoPush", StartTransaction);
Action("DuoCall", StartTransaction);

Action("DuoStatus", (f, users) =>
{
    if (!transactions.TryRemove(f["TransactionID"].ToString(), out var transaction) || !string.Equals(transaction.DuoUser, f["UserName"], StringComparison.OrdinalIgnoreCase))
        return No("Unknown transaction");
    return ProviderUser(users, "Duo", transaction.DuoUser).DuoDevices.First(d => d.Name == transaction.Device).Approves ? Yes() : No("Login request denied");
});

Action("DuoSMS", (f, users) =>
{
    var user = ProviderUser(users, "Duo", f["UserName"]);
    if (user == null || !user.DuoDevices.Any(d => d.Name == f["Device"])) return No("Duo device not found");
    var passcode = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
    smsPasscodes[f["UserName"]] = passcode;
    File.AppendAllText(outboxFile, $"{DateTime.UtcNow:O}\t{f["Device"]}\t{f["UserName"]}\t{passcode}\n");
    return Yes();
});

Action("DuoSMSPasscode", (f, users) =>
    smsPasscodes.TryGetValue(f["UserName"], out var passcode) && passcode == f["Passcode"] && smsPasscodes.TryRemove(f["UserName"], out _) ? Yes() : No("Incorrect passcode"));

Action("DuoPasscode", (f, users) =>
    ProviderUser(users, "Duo", f["UserName"])?.DuoPasscodes.Contains(f["Passcode"].ToString()) == true ? Yes() : No("Incorrect passcode"));

app.Run();

record Reply(bool Success, string Message, string ReturnFlag);

class DirectoryUser
{
    public string Password { get; set; } = "";
    public bool Locked { get; set; }
    public Dictionary<string, ProviderAccount> Providers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DuoDevice> DuoDevices { get; set; } = new();
    public List<string> DuoPasscodes { get; set; } = new();
}

class ProviderAccount
{
    public string UserName { get; set; } = "";
    public string Code { get; set; } = "";
}

class DuoDevice
{
    public string Name { get; set; } = "";
    public bool Approves { get; set; }
}
