/*
 * Defines the "env" command group, which saves, selects, tests, signs in to and inspects Dataverse
 * environment profiles. The class keeps no state of its own. It works through a lazy profile store
 * and delegates that build user authentication, user and app connections, and profile tests.
 * Commands acting on a saved profile resolve it through FindProfileAsync, which prefers a
 * positional name, then --environment, then the stored current profile. The OData server in the
 * composition uses FindSelectedProfileAsync, which also rejects a profile whose organization URL
 * has changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BraneNia.Connections;

namespace BraneNia.Cli;

internal sealed class EnvironmentCommands(
    Lazy<IEnvironmentProfileStore> profiles,
    Func<EnvironmentProfile, IEnvironmentAuthentication> authentication,
    Func<EnvironmentProfile, IDataverseConnection> dataverse,
    Func<AppAuthenticationProfile, IDataverseConnection> appDataverse,
    Func<EnvironmentProfile, Func<string, Task>, CancellationToken, Task<WhoAmIResult>> testProfile)
{
    /// <summary>
    /// Shared help text for --auth, so the add and test commands describe the same choices.
    /// </summary>
    private const string AppAuthModes = "<federated|certificate|client-secret>";

    /// <summary>
    /// A new group is built each time this property is read. The add and test commands take the
    /// same --url, --auth and --credentials options because both build their profile through
    /// CreateDraft.
    /// </summary>
    public CliGroup Group => new(
        "env",
        "Manage Dataverse connections.",
        [
            new CliCommand("add", "Save an environment. For user sign-in, use --no-login to skip signing in now.",
                "name",
                [
                    new CliOption("--url", "<url>", true),
                    new CliOption("--auth", AppAuthModes),
                    new CliOption("--credentials", "<prefix>"),
                    new CliOption("--no-login"),
                ],
                AddAsync),
            new CliCommand("test", "Test an unsaved environment and display its Dataverse identity.",
                "name",
                [
                    new CliOption("--url", "<url>", true),
                    new CliOption("--auth", AppAuthModes),
                    new CliOption("--credentials", "<prefix>"),
                ],
                TestAsync),
            new CliCommand("rename", "Rename a saved environment.", "name",
                [new CliOption("--to", "<name>", true)], RenameAsync),
            new CliCommand("use", "Select the current environment.", "name", [], UseAsync),
            new CliCommand("remove", "Remove a saved environment.", "name", [], RemoveAsync),
            new CliCommand("list", "List saved environments.", null, [], ListAsync),
            new CliCommand("login", "Sign in with Microsoft Entra. Defaults to the system browser.", null,
                [new CliOption("--environment", "<name>"), new CliOption("--method", "<browser|device-code|wam>")], LoginAsync),
            new CliCommand("logout", "Clear this profile's local sign-in.", null,
                [new CliOption("--environment", "<name>")], LogoutAsync),
            new CliCommand("whoami", "Show the Dataverse user, business unit, and organization IDs.", null,
                [new CliOption("--environment", "<name>"), new CliOption("--output", "<text|json>")], WhoAmIAsync),
        ],
        "environment");

    /// <summary>
    /// The profile is saved before any sign-in, so a failed or cancelled sign-in leaves it saved
    /// but not selected. It becomes current only after a successful user sign-in. App-only
    /// profiles, and user profiles added with --no-login, are saved without becoming current.
    /// </summary>
    private async Task AddAsync(CommandContext context)
    {
        var profile = CreateDraft(context);
        await profiles.Value.AddAsync(profile, context.CancellationToken);
        await context.WriteLineAsync($"Added {profile.Name}\t{profile.OrganizationUrl}");
        if (profile.AppAuthentication is null && !context.Options.ContainsKey("--no-login"))
        {
            await SignInAsync(context, profile, InteractiveSignInMethod.Default);
            await SelectAsync(context, profile);
        }
    }

    private static EnvironmentProfile CreateDraft(CommandContext context)
    {
        // Indexing the options makes --url required here. A URL that ParseOrganizationUrl rejects
        // stops the command before any option checks.
        var url = EnvironmentProfile.ParseOrganizationUrl(context.Options["--url"]);
        var auth = ParseAppAuth(context.Options.GetValueOrDefault("--auth"));
        var credentials = context.Options.GetValueOrDefault("--credentials");
        // --credentials without --auth is rejected. --auth without --credentials passes a null
        // prefix to CreateProfile.
        if (auth is null && credentials is not null)
            throw new ConnectionConfigurationException(
                "Use --auth with --credentials to select an app-only authentication method.");
        AppAuthenticationProfile? app = auth is { } concreteAuth
            ? AppCredentialConfiguration.CreateProfile(concreteAuth, credentials)
            : null;
        return new EnvironmentProfile(context.Argument, url, app, null);
    }

    private async Task TestAsync(CommandContext context)
    {
        // The draft is tested without being saved. Sign-in instructions go to the error stream, so
        // standard output carries only the JSON result.
        var result = await testProfile(CreateDraft(context), message => context.Error.WriteLineAsync(message.AsMemory(), context.CancellationToken),
            context.CancellationToken);
        await context.WriteLineAsync(JsonSerializer.Serialize(result, OutputJson.Default.WhoAmIResult));
    }

    private async Task RenameAsync(CommandContext context)
    {
        // The old name is passed on as typed, without the lookup other commands do. Any existence
        // or name checks are left to the store.
        var newName = context.Options["--to"];
        await profiles.Value.RenameAsync(context.Argument, newName, context.CancellationToken);
        await context.WriteLineAsync($"Renamed {context.Argument} to {newName}.");
    }

    private async Task RemoveAsync(CommandContext context)
    {
        // Looking the profile up first means a missing name produces the "does not exist" message,
        // and the store receives the resolved profile.
        var profile = await FindProfileAsync(context, context.Argument);
        await profiles.Value.RemoveAsync(profile, context.CancellationToken);
        await context.WriteLineAsync("Removed " + profile.Name + ".");
    }

    private async Task UseAsync(CommandContext context)
    {
        var profile = await FindProfileAsync(context, context.Argument);
        await SelectAsync(context, profile);
    }

    /// <summary>
    /// Both the use command and add (after a successful sign-in) reach this method, so both print
    /// the same confirmation.
    /// </summary>
    private async Task SelectAsync(CommandContext context, EnvironmentProfile profile)
    {
        await profiles.Value.SetCurrentAsync(profile, context.CancellationToken);
        await context.WriteLineAsync("Current environment: " + profile.Name);
    }

    private async Task ListAsync(CommandContext context)
    {
        var entries = await profiles.Value.ListAsync(context.CancellationToken);
        var current = await profiles.Value.GetCurrentNameAsync(context.CancellationToken);
        foreach (var profile in entries)
        {
            // The current marker is matched case-insensitively, so a stored current name "dev"
            // marks the profile "Dev" with "* ".
            var marker = string.Equals(current, profile.Name, StringComparison.OrdinalIgnoreCase) ? "* " : "";
            await context.WriteLineAsync($"{marker}{profile.Name}\t{profile.OrganizationUrl}");
        }
    }

    private async Task LoginAsync(CommandContext context)
    {
        var profile = await FindProfileAsync(context);
        // App-only profiles are rejected before --method is parsed, so they never reach an
        // interactive sign-in.
        EnsureUserSignIn(profile);
        // Method names are matched exactly and are case-sensitive. "wam" maps to the broker only
        // on Windows 10 build 15063 or later; on other systems it throws and suggests the browser.
        // A missing --method uses the default method.
        var method = context.Options.GetValueOrDefault("--method") switch
        {
            null => InteractiveSignInMethod.Default,
            "browser" => InteractiveSignInMethod.SystemBrowser,
            "wam" when OperatingSystem.IsWindowsVersionAtLeast(10, 0, 15063, 0)
                => InteractiveSignInMethod.WindowsBroker,
            "wam" => throw new ConnectionConfigurationException(
                "WAM requires a supported Windows version. Use --method browser here."),
            "device-code" => InteractiveSignInMethod.DeviceCode,
            _ => throw new ConnectionConfigurationException("Use --method browser, --method device-code, or --method wam."),
        };
        await SignInAsync(context, profile, method);
    }

    private async Task SignInAsync(CommandContext context, EnvironmentProfile profile,
        InteractiveSignInMethod method)
    {
        // A new authentication object is built for each call. Instructions from the sign-in go to
        // the error stream, and the confirmation is written only after the sign-in completes.
        await authentication(profile).SignInAsync(
            profile, method,
            message => context.Error.WriteLineAsync(message.AsMemory(), context.CancellationToken),
            context.CancellationToken);
        await context.WriteLineAsync("Signed in to " + profile.Name + ".");
    }

    private async Task LogoutAsync(CommandContext context)
    {
        var profile = await FindProfileAsync(context);
        EnsureUserSignIn(profile);
        // Logout goes through the same user-only check as login, then clears the sign-in through a
        // newly built authentication object for this profile.
        await authentication(profile).SignOutAsync(profile, context.CancellationToken);
        await context.WriteLineAsync("Signed out of " + profile.Name + ".");
    }

    private async Task WhoAmIAsync(CommandContext context)
    {
        // The format is checked before any profile lookup or network call, so a bad --output fails
        // at once.
        var format = context.Options.GetValueOrDefault("--output", "text");
        if (format is not ("text" or "json"))
            throw new ConnectionConfigurationException("Use --output text or --output json.");
        var profile = await FindProfileAsync(context);
        var app = profile.AppAuthentication;
        // App-only profiles use their app credentials, and all other profiles use the user
        // connection.
        var connection = app is null ? dataverse(profile) : appDataverse(app);
        WhoAmIResult identity;
        try
        {
            identity = await connection.WhoAmIAsync(profile, context.CancellationToken);
        }
        catch (SignInRequiredException)
        {
            // A required sign-in becomes a message suited to the profile kind. Users are told to
            // run login, while app profiles are pointed at tenant and role setup. Other exceptions
            // pass through unchanged.
            throw new ConnectionException(app is null
                ? "Run 'branenia env login --environment " + profile.Name + "' and retry."
                : "Dataverse rejected the application token. Check the tenant and the application's Dataverse user and security roles.");
        }
        var response = format == "json"
            ? JsonSerializer.Serialize(identity, OutputJson.Default.WhoAmIResult)
            : $"User ID: {identity.UserId:D}\nBusiness unit ID: {identity.BusinessUnitId:D}\nOrganization ID: {identity.OrganizationId:D}";
        await context.WriteLineAsync(response);
    }

    /// <summary>
    /// An absent --auth yields null, which means user sign-in. Matching is case-sensitive, so
    /// "Certificate" is rejected with the list of accepted values.
    /// </summary>
    private static AppCredentialKind? ParseAppAuth(string? auth) => auth switch
    {
        null => null,
        "federated" => AppCredentialKind.Federated,
        "certificate" => AppCredentialKind.Certificate,
        "client-secret" => AppCredentialKind.ClientSecret,
        _ => throw new ConnectionConfigurationException(
            "Use --auth federated, --auth certificate, or --auth client-secret."),
    };

    private static void EnsureUserSignIn(EnvironmentProfile profile)
    {
        // Only user profiles can log in or out. App profiles are directed to whoami, which tests
        // their credentials.
        if (profile.AppAuthentication is not null)
            throw new ConnectionConfigurationException(
                "This profile uses app-only authentication. Run env whoami to test its credentials.");
    }

    private Task<EnvironmentProfile> FindProfileAsync(
        CommandContext context, string? explicitName = null) => FindProfileAsync(profiles.Value, context, explicitName);

    /// <summary>The named profile, else the one in --environment, else the current one.</summary>
    internal static async Task<EnvironmentProfile> FindProfileAsync(
        IEnvironmentProfileStore store, CommandContext context, string? explicitName = null)
    {
        // A positional name wins even when --environment is also given. Whichever name is chosen
        // passes through ValidateName before the lookup. When all three sources are null, the
        // command fails and explains how to choose an environment.
        var selected = explicitName
            ?? context.Options.GetValueOrDefault("--environment")
            ?? await store.GetCurrentNameAsync(context.CancellationToken);
        if (selected is null)
            throw new ConnectionConfigurationException("No current environment. Run 'branenia env use <name>' or specify --environment.");
        var name = EnvironmentProfile.ValidateName(selected);
        var profile = await store.FindAsync(name, context.CancellationToken);
        return profile ?? throw new ConnectionConfigurationException("Environment '" + name + "' does not exist. Run 'branenia env list'.");
    }

    /// <summary>The named profile, as long as it still points at the organization the client selected.</summary>
    internal static async Task<EnvironmentProfile> FindSelectedProfileAsync(
        IEnvironmentProfileStore store, string name, Uri organizationUrl, CancellationToken cancellationToken)
    {
        // A profile that no longer exists and a profile that now points at another organization
        // fail with the same message. For example, a profile removed and added again under the
        // same name with a different URL is rejected.
        var current = await store.FindAsync(name, cancellationToken);
        if (current is null || current.OrganizationUrl != organizationUrl)
            throw new ConnectionConfigurationException("The selected Dataverse profile changed.");
        return current;
    }
}
