using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MySqlConnector;

// The stand-in's directory file is shared with the running stand-in: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PasswordReset.Tests;

/// <summary>
/// A browser on the started portal (one session, cookies kept), and the test's own rows and directory users.
/// Addresses, the connection string and the mail folder come from the portal's Web.config.
/// </summary>
public sealed class Portal
{
    public const string Address = "http://127.0.0.1:8085";
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly XDocument WebConfig = XDocument.Load(Path.Combine(Root, "src", "PasswordReset", "Web.config"));
    static readonly string ConnectionString = WebConfig.Descendants("connectionStrings").Elements("add").First().Attribute("connectionString").Value;
    public static readonly string MailFolder = WebConfig.Descendants("specifiedPickupDirectory").First().Attribute("pickupDirectoryLocation").Value;
    static readonly string SecretKey = WebConfig.Descendants("appSettings").Elements("add").First(e => e.Attribute("key").Value == "SecretEncryptionKey").Attribute("value").Value;
    static readonly string DirectoryFile = Path.Combine(Root, ".run", "directory.json");

    readonly HttpClient client = new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Address) };

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "Security.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));

    /// <summary>Opens the portal as a user does first: the settings go into the session, the licence check ends it on ServiceUnavailable.</summary>
    public static async Task<Portal> Open()
    {
        var portal = new Portal();
        await portal.Get("/Account/Index");
        return portal;
    }

    public record Page(HttpStatusCode Status, string Path, string Body);

    static async Task<Page> Read(HttpResponseMessage response) =>
        new(response.StatusCode, response.RequestMessage.RequestUri.AbsolutePath, await response.Content.ReadAsStringAsync());

    public async Task<Page> Get(string path) => await Read(await client.GetAsync(path));

    public async Task<Page> Post(string path, params (string Name, object Value)[] fields) =>
        await Read(await client.PostAsync(path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Name, Convert.ToString(f.Value))))));

    public async Task<JsonElement> PostJson(string path, params (string Name, object Value)[] fields) =>
        JsonDocument.Parse((await Post(path, fields)).Body).RootElement;

    /// <summary>A screen's hidden fields, as its form posts them, and more.</summary>
    public static (string, object)[] Fields(Page screen, params (string, object)[] more) =>
        Regex.Matches(screen.Body, "<input type=\"hidden\" name=\"(\\w+)\" value=\"([^\"]*)\"")
            .Select(m => (m.Groups[1].Value, (object)WebUtility.HtmlDecode(m.Groups[2].Value))).Concat(more).ToArray();

    static MySqlCommand Command(MySqlConnection connection, string sql, object[] values)
    {
        var command = new MySqlCommand(sql, connection);
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        return command;
    }

    public static object Scalar(string sql, params object[] values)
    {
        using var connection = new MySqlConnection(ConnectionString);
        connection.Open();
        return Command(connection, sql, values).ExecuteScalar();
    }

    public static void Execute(string sql, params object[] values) => Scalar(sql, values);

    public static void Domain(string netBIOS) =>
        Execute("INSERT IGNORE INTO PR_ADDomains (ADDomainNetBIOS, DomainLabel, FQDN) VALUES (@p0, @p0, CONCAT(LOWER(@p0), '.example'))", netBIOS);

    /// <summary>A new user CORP\name of the portal, with the verification policy of that method (none for 0).</summary>
    public static string NewUser(int method, bool enrolled = true, string domain = "CORP", string name = null)
    {
        Domain(domain);
        var user = domain + "\\" + (name ?? "u" + Guid.NewGuid().ToString("N")[..10]);
        Execute("INSERT INTO PR_Users (UserID, UserPrincipalName, FirstName, Surname, Enrolled, SID, VerificationPolicyID, PasswordPolicyID) VALUES (@p0, @p1, 'Test', 'User', @p2, @p3, @p4, 1)",
            user, user.Split('\\')[1] + "@corp.example", enrolled, "S-1-5-21-" + Random.Shared.Next(), method == 0 ? null : method);
        return user;
    }

    /// <summary>A secret column as the portal writes it: "SID¿value" in AES with the SHA-256 of Web.config's SecretEncryptionKey, the IV first.</summary>
    public static byte[] Encrypted(string value)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(SecretKey));
        var plain = Encoding.UTF8.GetBytes("S-1-5-21¿" + value);
        return [.. aes.IV, .. aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)];
    }

    /// <summary>Enrols the user by writing these columns of the user's row: saving an enrolment takes the directory sign-in, which stops at the licence check here.</summary>
    public static void Enrolled(string user, params (string Column, object Value)[] columns) =>
        Execute("UPDATE PR_Users SET " + string.Concat(columns.Select((c, i) => c.Column + " = @p" + (i + 1) + ", ")) + "Enrolled = 1 WHERE UserID = @p0",
            [user, .. columns.Select(c => c.Value)]);

    /// <summary>The activities of the audit rows of that user, oldest first.</summary>
    public static List<string> Audit(string user)
    {
        using var connection = new MySqlConnection(ConnectionString);
        connection.Open();
        using var reader = Command(connection, "SELECT Activity FROM PR_Auditing WHERE UserID = @p0 ORDER BY AuditID", [user.ToLower()]).ExecuteReader();
        var activities = new List<string>();
        while (reader.Read()) activities.Add(reader.GetString(0));
        return activities;
    }

    /// <summary>Adds or replaces a user in the stand-in's directory.</summary>
    public static void DirectoryUser(string user, object entry)
    {
        var directory = JsonNode.Parse(File.ReadAllText(DirectoryFile)).AsObject();
        directory[user] = JsonSerializer.SerializeToNode(entry);
        File.WriteAllText(DirectoryFile, directory.ToJsonString());
    }

    public static JsonNode DirectoryEntry(string user) => JsonNode.Parse(File.ReadAllText(DirectoryFile))[user];
}
