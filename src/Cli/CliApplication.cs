/*
 * Dispatches a command line of the form "area action [argument] [options]" to a registered command
 * and turns failures into exit codes. RunAsync handles --version and root help itself and hands
 * everything else to RunGroupAsync. RunGroupAsync finds the group by name or alias, then either
 * prints group or command help or calls Parse to build a CommandContext and awaits the command's
 * Execute delegate. Parse reports every usage mistake as a ConnectionConfigurationException, which
 * RunAsync prints to the error writer and returns as exit code 2.
 */
using BraneNia.Connections;

namespace BraneNia.Cli;

internal sealed record CliGroup(string Name, string Description, CliCommand[] Commands, string? Alias = null)
{
    /// <summary>
    /// Root help shows "Name|Alias" when an alias exists, e.g. Name "x" and Alias "y" give "x|y".
    /// </summary>
    public string HelpName => Alias is null ? Name : $"{Name}|{Alias}";
}

internal sealed record CliCommand(
    string Name,
    string Description,
    string? Argument,
    CliOption[] Options,
    Func<CommandContext, Task> Execute);

internal sealed record CliOption(string Name, string? ValueLabel = null, bool Required = false, bool Repeatable = false)
{
    public override string ToString()
    {
        var value = ValueLabel is null ? Name : $"{Name} {ValueLabel}";
        // Required options are shown bare and optional ones bracketed: Name "--top", ValueLabel
        // "N", not required gives "[--top N]".
        return Required ? value : $"[{value}]";
    }
}

internal sealed record CommandContext(
    string? Argument,
    IReadOnlyDictionary<string, string> Options,
    TextWriter Output,
    TextWriter Error,
    CancellationToken CancellationToken,
    IReadOnlyDictionary<string, List<string>>? RepeatedOptions = null)
{
    /// <summary>
    /// Uses the context's token, so a cancelled run stops command output as well.
    /// </summary>
    public Task WriteLineAsync(string value) => Output.WriteLineAsync(value.AsMemory(), CancellationToken);

    /// <summary>Every value given for a repeatable option, in command-line order; empty when it was not given.</summary>
    public IReadOnlyList<string> GetRepeatedValues(string name) =>
        RepeatedOptions?.GetValueOrDefault(name) ?? (IReadOnlyList<string>)[];
}

internal sealed class CliApplication
{
    private string version;
    private CliGroup[] groups;

    public CliApplication(string version, params CliGroup[] groups)
    {
        this.version = version;
        this.groups = groups;
    }

    public async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only a lone "--version" prints the version; with other arguments it reaches group
            // lookup and fails as an unknown command.
            if (args is [ "--version" ])
            {
                await output.WriteLineAsync(version.AsMemory(), cancellationToken);
            }
            else if (args.Length == 0 || args.Length == 1 && IsHelp(args[0]))
            {
                // No arguments, or a single -h/--help, print root help; a help flag followed by
                // more arguments is looked up as a group name instead.
                await output.WriteLineAsync(RootHelp().AsMemory(), cancellationToken);
            }
            else
            {
                await RunGroupAsync(args, output, error, cancellationToken);
            }

            // Help output also ends here, so it exits with 0 like a successful command.
            return 0;
        }
        catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested || exception is SignInCancelledException)
        {
            // The filter catches only the caller's own cancellation or a cancelled sign-in; any
            // other OperationCanceledException propagates out of RunAsync.
            return await FailAsync(error, "Cancelled.", 130);
        }
        catch (ConnectionConfigurationException exception)
        {
            // Every usage error thrown by RunGroupAsync and Parse lands here, so bad input prints
            // its message and returns 2.
            return await FailAsync(error, exception.Message, 2);
        }
        catch (Exception exception) when (exception is ConnectionException or FetchXml.FetchXmlRowCountException)
        {
            return await FailAsync(error, exception.Message, 1);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The exception detail is not printed, and an ArgumentException thrown by any command
            // also gets this message.
            return await FailAsync(error, "Could not access local CLI data or output. Check the configured path and permissions.", 2);
        }
    }

    private async Task RunGroupAsync(string[] args, TextWriter output, TextWriter error, CancellationToken cancellationToken)
    {
        // Names and aliases compare ordinally, and the first group that matches wins.
        var group = Array.Find(groups, group => group.Name == args[0] || group.Alias == args[0])
            ?? throw new ConnectionConfigurationException("Unknown command. Run 'branenia --help'.");

        // The area alone, or the area plus a help flag, lists its actions with names padded to 10
        // characters.
        if (args.Length == 1 || args.Length == 2 && IsHelp(args[1]))
        {
            var actions = string.Join('\n', group.Commands.Select(command => $"  {command.Name,-10} {command.Description}"));
            await output.WriteLineAsync($"Usage: branenia {group.Name} <action>\n\nActions:\n{actions}".AsMemory(), cancellationToken);
            return;
        }

        // Actions match by name only; unlike groups they have no alias.
        var command = Array.Find(group.Commands, command => command.Name == args[1])
            ?? throw new ConnectionConfigurationException($"Unknown {group.Name} action. Run 'branenia {group.Name} --help'.");

        // Help is shown only when the help flag is the single token after the action; otherwise
        // Parse treats it as an unknown option unless the command declares it.
        if (args.Length == 3 && IsHelp(args[2]))
        {
            var options = string.Join(' ', command.Options.Select(option => option.ToString()));
            var argument = command.Argument is null ? "" : $" <{command.Argument}>";
            var optionUsage = options.Length == 0 ? "" : $" {options}";
            await output.WriteLineAsync($"Usage: branenia {group.Name} {command.Name}{argument}{optionUsage}\n\n{command.Description}".AsMemory(), cancellationToken);
            return;
        }

        var context = Parse(command, args.AsSpan(2), output, error, cancellationToken);
        await command.Execute(context);
    }

    private static CommandContext Parse(CliCommand command, ReadOnlySpan<string> args, TextWriter output, TextWriter error, CancellationToken cancellationToken)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        var repeated = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        string? argument = null;

        for (var index = 0; index < args.Length; index++)
        {
            var token = args[index];
            // A token not starting with '-' is positional, so a value such as "-5" can never be
            // the argument; only one is accepted, and only if the command declares an Argument.
            if (!token.StartsWith('-'))
            {
                if (command.Argument is null || argument is not null) throw new ConnectionConfigurationException("Unexpected positional argument. See command --help.");
                argument = token;
                continue;
            }

            var option = Array.Find(command.Options, option => option.Name == token)
                ?? throw new ConnectionConfigurationException("Unknown option. See command --help.");
            var value = "";
            if (option.ValueLabel is not null)
            {
                // The value must be the next token, non-blank and not starting with '-', so
                // "--name -x" fails; flags without a ValueLabel store "".
                if (++index == args.Length || args[index].StartsWith('-') || string.IsNullOrWhiteSpace(args[index]))
                    throw new ConnectionConfigurationException($"Provide a value for {option.Name}.");
                value = args[index];
            }

            if (option.Repeatable)
            {
                // Options keeps the first value for single-value lookups while RepeatedOptions
                // keeps all of them: "--tag a --tag b" gives Options["--tag"] = "a" and ["a",
                // "b"].
                options.TryAdd(option.Name, value);
                if (!repeated.TryGetValue(option.Name, out var values)) repeated.Add(option.Name, values = []);
                values.Add(value);
            }
            else if (!options.TryAdd(option.Name, value)) throw new ConnectionConfigurationException($"Specify {option.Name} once.");
        }

        // These checks run after the loop, so the argument and the options can appear in any
        // order.
        if (command.Argument is not null && argument is null) throw new ConnectionConfigurationException($"Provide <{command.Argument}>.");
        foreach (var option in command.Options)
            if (option.Required && !options.ContainsKey(option.Name))
                throw new ConnectionConfigurationException($"Specify {option.Name}.");

        return new CommandContext(argument, options, output, error, cancellationToken, repeated);
    }

    private string RootHelp()
    {
        // Area names are padded to 17 characters so that descriptions line up.
        var areas = string.Join('\n', groups.Select(group => $"  {group.HelpName,-17} {group.Description}"));
        return $"BraneNia CLI\n\nUsage: branenia <area> <action>\n\nAreas:\n{areas}\n\nOptions:\n  -h, --help\n  --version";
    }

    private static bool IsHelp(string value) => value is "--help" or "-h";

    private static async Task<int> FailAsync(TextWriter error, string message, int code)
    {
        // No token is passed, so the message is still written after cancellation.
        await error.WriteLineAsync(message);
        return code;
    }
}
