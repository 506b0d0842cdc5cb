/*
 * Drives the setup tool dispatcher with console output captured and checks its return value and
 * printed text for encryption, unknown or missing modes, and help. Argument parsing is tested
 * directly, and the env-file builder is tested against environment variables set for the test.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.GenericServiceMessage;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.SetupTools;
using DorviLia.SetupTools.Commands;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.SetupTools;

// The dispatcher and the commands write to the console, which is one for the whole process.
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection { }

/// <summary>
/// Sharing the Console collection with the schema command tests keeps the two classes from running
/// alongside each other.
/// </summary>
[Collection("Console")]
public class SetupToolDispatcherTests
{
    /// <summary>
    /// Only the encrypt and createenvsfile modes are registered, keyed by their --m value.
    /// Console.Out is swapped for a StringWriter during the call and restored afterwards, even when
    /// Execute throws.
    /// </summary>
    private static (bool Result, string Output) Run(params string[] args)
    {
        var services = new ServiceCollection();
        services.AddKeyedTransient<ISetupCommand, EncryptPasswordCommand>("encrypt");
        services.AddKeyedTransient<ISetupCommand, CreateEnvsFileCommand>("createenvsfile");
        var dispatcher = new SetupToolDispatcher(services.BuildServiceProvider(), NullLogger<SetupToolDispatcher>.Instance);

        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            return (dispatcher.Execute(args).GetAwaiter().GetResult(), output.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    [Fact]
    public void Encrypt_prints_the_text_encrypted()
    {
        var (result, output) = Run("--m=encrypt", "--text=geheim");

        Assert.True(result);
        var encrypted = output.Trim();
        Assert.StartsWith(EncryptionHelper.EncryptionStart, encrypted);
        Assert.Equal("geheim", EncryptionHelper.tryDecrypt(encrypted));
    }

    [Fact]
    public void An_unknown_mode_is_refused_with_the_mode_list()
    {
        // initdatabase is not registered in Run, so the listed modes do not come only from the
        // keyed registrations.
        var (result, output) = Run("--m=nosuchmode");

        Assert.False(result);
        Assert.Contains("Mode not found", output);
        Assert.Contains("initdatabase", output);
    }

    [Fact]
    public void A_missing_mode_is_refused()
    {
        var (result, output) = Run("--text=geheim");

        Assert.False(result);
        Assert.Contains("Missing --m", output);
    }

    [Fact]
    public void Help_prints_the_modes_and_is_refused_for_a_mode_without_help()
    {
        var (result, output) = Run("--m=encrypt", "--help");

        Assert.False(result);
        Assert.Contains("--m=migratedatabase", output);
    }

    [Fact]
    public void Arguments_are_split_at_the_first_equals_sign_and_debug_flags_are_skipped()
    {
        var dispatcher = new SetupToolDispatcher(new ServiceCollection().BuildServiceProvider(), NullLogger<SetupToolDispatcher>.Instance);

        // Traced: --m=encrypt gives m, and --text=a=b splits at the first equals sign into text
        // with value a=b. -yes gives yes with an empty value, while --debugging and --version add
        // no key. The later --text=second leaves the first text value in place, so three keys
        // remain.
        var arguments = dispatcher.ParseArguments(["--m=encrypt", "--text=a=b", "-yes", "--debugging", "--version", "--text=second"]);

        Assert.Equal(3, arguments.Count);
        Assert.Equal("encrypt", arguments["m"]);
        Assert.Equal("a=b", arguments["text"]);
        Assert.Equal(string.Empty, arguments["yes"]);
    }

    [Fact]
    public void Envs_file_content_quotes_values_and_lower_cases_booleans()
    {
        // The expected lines strip these surrounding quotes, re-quote the value in single quotes
        // and lower-case True to true.
        Environment.SetEnvironmentVariable("P16_TEST_FLAG", "\"True\"");
        Environment.SetEnvironmentVariable("P16_TEST_NAME", "'room one'");
        try
        {
            var lines = new CreateEnvsFileCommand().BuildEnvsContent().Split(Environment.NewLine);

            Assert.Contains("P16_TEST_FLAG='true'", lines);
            Assert.Contains("P16_TEST_NAME='room one'", lines);
            Assert.DoesNotContain(lines, x => x.StartsWith("PATH="));
        }
        finally
        {
            // Setting null removes the variables, so later tests do not see them.
            Environment.SetEnvironmentVariable("P16_TEST_FLAG", null);
            Environment.SetEnvironmentVariable("P16_TEST_NAME", null);
        }
    }
}
