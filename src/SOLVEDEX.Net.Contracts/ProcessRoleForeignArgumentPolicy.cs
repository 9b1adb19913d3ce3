/*
 * Checks and stores named pass-through options, builds a lookup policy from them, and provides the
 * built-in player catalog. Each ForeignArgumentSpec checks its own name, arity and single-dash
 * flag when constructed. ProcessRoleParsePolicy checks every spec again, refuses names in the
 * network option space, allows the single-dash value only on -logFile, and rejects names that
 * match ignoring case. It then keeps fresh spec instances both in input order and in a
 * case-insensitive dictionary. PlayerRuntimeForeignArguments.CreatePolicy feeds its fixed catalog
 * through that constructor, so a bad catalog entry throws when the policy is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SOLVEDEX.Net.Contracts;

/// <summary>
/// Declares a named non-network argument that may be forwarded unchanged.
/// </summary>
public sealed class ForeignArgumentSpec
{
    /// <summary>
    /// Keeps the case it was given, leading dash included; the policy matches names ignoring case.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// How many following tokens the option takes; the constructor allows only zero or one.
    /// </summary>
    public int Arity { get; }

    /// <summary>
    /// The constructor accepts this as true only when Arity is 1, and the policy further limits it
    /// to -logFile.
    /// </summary>
    public bool AllowSingleDashValue { get; }

    public ForeignArgumentSpec(string name, int arity, bool allowSingleDashValue)
    {
        // The null check comes before the Length read so a null name raises ArgumentNullException
        // rather than a NullReferenceException.
        if (name is null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        // IsNamedOptionToken would also reject an empty name; checking it here gives the more
        // specific message.
        if (name.Length == 0)
        {
            throw new ArgumentException("A foreign argument name cannot be empty.", nameof(name));
        }

        if (!IsNamedOptionToken(name))
        {
            throw new ArgumentException(
                "A foreign argument name must be a single-line option token without whitespace or control characters.",
                nameof(name));
        }

        // A negative arity such as -1, or one such as 2, both throw here.
        if (arity is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(arity), "Foreign argument arity must be zero or one.");
        }

        if (allowSingleDashValue && arity != 1)
        {
            throw new ArgumentException(
                "Only an argument with arity one can accept a single dash value.",
                nameof(allowSingleDashValue));
        }

        Name = name;
        Arity = arity;
        AllowSingleDashValue = allowSingleDashValue;
    }

    /// <summary>
    /// Returns true for a token that starts with '-', is not exactly "-" or "--", and has no
    /// whitespace or control characters. For example, "-port" and "--verbose" pass, while "port",
    /// "--" and "-a b" fail.
    /// </summary>
    internal static bool IsNamedOptionToken(string name)
    {
        if (string.IsNullOrEmpty(name)
            || name[0] != '-'
            || string.Equals(name, "-", StringComparison.Ordinal)
            || string.Equals(name, "--", StringComparison.Ordinal))
        {
            return false;
        }

        // Every character is checked, so a tab or newline anywhere in the token makes it invalid.
        for (int index = 0; index < name.Length; index++)
        {
            if (char.IsWhiteSpace(name[index]) || char.IsControl(name[index]))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Contextual parse behavior for the deployment-root process-role classifier.
/// </summary>
public sealed class ProcessRoleParsePolicy
{
    /// <summary>
    /// Ignores case in both the duplicate check and lookups, so "-LOGFILE" finds the "-logFile"
    /// entry.
    /// </summary>
    static readonly StringComparer OptionComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Holds the validated copies in constructor input order, behind a read-only wrapper.
    /// </summary>
    readonly ReadOnlyCollection<ForeignArgumentSpec> foreignArguments;
    /// <summary>
    /// Holds the same validated instances as foreignArguments, keyed by name and ignoring case.
    /// </summary>
    readonly Dictionary<string, ForeignArgumentSpec> foreignArgumentsByName;

    public string Name { get; }

    public bool AllowImplicitLocal { get; }

    public IReadOnlyList<ForeignArgumentSpec> ForeignArguments => foreignArguments;

    public ProcessRoleParsePolicy(
        string name,
        bool allowImplicitLocal,
        ForeignArgumentSpec[] foreignArguments)
    {
        if (name is null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        if (name.Length == 0)
        {
            throw new ArgumentException("A parse policy name cannot be empty.", nameof(name));
        }

        if (foreignArguments is null)
        {
            throw new ArgumentNullException(nameof(foreignArguments));
        }

        // Both collections are sized to the input; an empty array gives a policy with no foreign
        // arguments.
        var validatedArguments = new ForeignArgumentSpec[foreignArguments.Length];
        var byName = new Dictionary<string, ForeignArgumentSpec>(foreignArguments.Length, OptionComparer);
        for (int index = 0; index < foreignArguments.Length; index++)
        {
            // These checks repeat the spec constructor's rules but name the error after
            // foreignArguments, which tells the caller which parameter held the bad entry.
            ForeignArgumentSpec source = foreignArguments[index]
                ?? throw new ArgumentNullException(
                    nameof(foreignArguments),
                    "A foreign argument spec cannot be null.");
            if (source.Name is null)
            {
                throw new ArgumentNullException(
                    nameof(foreignArguments),
                    "A foreign argument name cannot be null.");
            }

            if (source.Name.Length == 0)
            {
                throw new ArgumentException("A foreign argument name cannot be empty.", nameof(foreignArguments));
            }

            if (source.Arity is < 0 or > 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(foreignArguments),
                    "Foreign argument arity must be zero or one.");
            }

            if (!ForeignArgumentSpec.IsNamedOptionToken(source.Name))
            {
                throw new ArgumentException(
                    "A foreign argument name must be a single-line option token without whitespace or control characters.",
                    nameof(foreignArguments));
            }

            // Any name that starts with -solvedex-net- is refused, and so is any name equal to one
            // of the five core network options, ignoring case; "-Port", for example, throws.
            if (IsNetworkOptionOrReserved(source.Name))
            {
                throw new ArgumentException(
                    "A foreign argument cannot collide with the network option space.",
                    nameof(foreignArguments));
            }

            // The comparison ignores case, so a spec named "-LogFile" may still carry the
            // single-dash flag.
            if (source.AllowSingleDashValue
                && !string.Equals(source.Name, "-logFile", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "Only -logFile may accept the single dash value.",
                    nameof(foreignArguments));
            }

            // A new instance is built from the source's values, so the policy holds its own specs
            // rather than the caller's objects.
            var validated = new ForeignArgumentSpec(
                source.Name,
                source.Arity,
                source.AllowSingleDashValue);
            // The check runs before Add, so a duplicate gives the message below rather than the
            // dictionary's own exception. Because the constructor throws before any field is
            // assigned, no partly built policy exists.
            if (byName.ContainsKey(validated.Name))
            {
                throw new ArgumentException(
                    "Foreign argument names must be unique using OrdinalIgnoreCase.",
                    nameof(foreignArguments));
            }

            validatedArguments[index] = validated;
            byName.Add(validated.Name, validated);
        }

        Name = name;
        AllowImplicitLocal = allowImplicitLocal;
        // The backing array is local to this constructor, so only the read-only wrapper reaches
        // callers.
        this.foreignArguments = Array.AsReadOnly(validatedArguments);
        foreignArgumentsByName = byName;
    }

    /// <summary>
    /// The match ignores case; on a miss the method returns false and spec is null, despite its
    /// non-nullable type.
    /// </summary>
    internal bool TryGetForeignArgument(string name, out ForeignArgumentSpec spec) =>
        foreignArgumentsByName.TryGetValue(name, out spec!);

    static bool IsNetworkOptionOrReserved(string name)
    {
        if (name.StartsWith("-solvedex-net-", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return OptionComparer.Equals(name, "-server")
            || OptionComparer.Equals(name, "-client")
            || OptionComparer.Equals(name, "-devcombat")
            || OptionComparer.Equals(name, "-connect")
            || OptionComparer.Equals(name, "-port");
    }
}

/// <summary>
/// The default forward-only Player-runtime foreign argument policy.
/// </summary>
public static class PlayerRuntimeForeignArguments
{
    /// <summary>
    /// Every entry passes through the ForeignArgumentSpec constructor when this class is
    /// initialised, and again through the policy checks on each CreatePolicy call. A new entry must
    /// therefore be unique ignoring case and must avoid the network option names. Only -logFile may
    /// set the single-dash flag.
    /// </summary>
    static readonly ForeignArgumentSpec[] Catalog =
    {
        new("-batchmode", 0, false),
        new("-nographics", 0, false),
        new("-logFile", 1, true),
        new("-screen-fullscreen", 1, false),
        new("-screen-width", 1, false),
        new("-screen-height", 1, false),
        new("-g0-smoke", 0, false),
        new("-g05-motor-shadow", 0, false),
        new("-g05-run-id", 1, false),
        new("-g05-output-path", 1, false),
        new("-solvedex-legacy", 0, false),
        new("-solvedex-cast-eager", 0, false),
        new("-solvedex-no-dash-throw-overlay", 0, false),
        new("-solvedex-cast-nav-probe", 0, false),
        new("-solvedex-cast-residence-probe", 0, false),
        new("-solvedex-ui2-legacy", 0, false),
        new("-creatures", 0, false),
        new("-hermes-abtest", 0, false),
        new("-hermes-nonblind", 0, false),
        new("-shaderaudit", 0, false),
        new("-shaderauditout", 1, false),
        new("-portcapture", 0, false),
        new("-portcaptureout", 1, false),
        new("-portcapturelevel", 1, false),
        new("-portcaptureui2", 1, false),
        new("-portcapturemenuonly", 0, false),
        new("-tcp2casting", 0, false),
        new("-postfxonly", 0, false),
        new("-lot3calibration", 0, false),
        new("-lot4ShaderFallbackProbe", 0, false),
        new("-lot4releasejourney", 0, false),
        new("-ombresburst", 1, false),
        new("-ombresburstinterval", 1, false),
        new("-ombresprobe", 1, false),
        new("-ombresconfig", 1, false),
        new("-ombresdist", 1, false),
        new("-ombrespalier", 1, false),
        new("-ombresbias", 1, false),
        new("-ombresbiassweep", 1, false),
        new("-ombresbiasechelle", 1, false),
        new("-solvedex-runtime-character-spike", 0, false),
        new("-solvedex-runtime-character-package", 1, false),
        new("-solvedex-runtime-character-capture", 1, false),
        new("-solvedex-runtime-character-portrait", 1, false),
        new("-solvedex-runtime-meta-url", 1, false),
        new("-solvedex-runtime-meta-display-name", 1, false),
        new("-solvedex-runtime-meta-character-id", 1, false),
        new("-solvedex-runtime-sampler-probe", 0, false),
        new("-solvedex-runtime-sampler-proof", 1, false),
        new("-profiler-enable", 0, false),
        new("-profiler-log-file", 1, false),
        new("-profiler-capture-frame-count", 1, false),
        new("-profiler-maxusedmemory", 1, false),
        new("-deepprofiling", 0, false),
        new("-timestamps", 0, false),
        new("-gamepadaimprobe", 0, false),
        new("-solvedex-content-pilot", 0, false),
        new("-solvedex-content-origin", 1, false),
        new("-solvedex-content-store", 1, false),
        new("-solvedex-pilot-report", 1, false),
        new("-solvedex-pilot-quit", 0, false),
        new("-solvedex-pilot-address", 1, false),
        new("-solvedex-pilot-scene", 1, false),
        new("-solvedex-pilot-target", 1, false),
        new("-solvedex-pilot-instantiate", 0, false),
        new("-solvedex-keep-addr-catalog-cache", 0, false),
        new("-solvedex-skip-store-verify", 0, false),
        new("-solvedex-no-clear-locators", 0, false),
        new("-solvedex-content-updates", 0, false),
        new("-solvedex-no-content-updates", 0, false),
        new("-solvedex-content-manifest", 1, false),
        new("-solvedex-data-dir", 1, false),
    };

    /// <summary>
    /// Wraps the same array that CreatePolicy passes on; callers of All cannot change it through
    /// this wrapper.
    /// </summary>
    static readonly ReadOnlyCollection<ForeignArgumentSpec> ReadOnlyCatalog = Array.AsReadOnly(Catalog);

    /// <summary>
    /// Every approved named foreign argument and its forwarding arity.
    /// </summary>
    public static IReadOnlyList<ForeignArgumentSpec> All => ReadOnlyCatalog;

    /// <summary>
    /// Each call builds a new policy, checking and copying the whole catalog again; callers choose
    /// only the name and the implicit-local flag.
    /// </summary>
    public static ProcessRoleParsePolicy CreatePolicy(string name, bool allowImplicitLocal) =>
        new(name, allowImplicitLocal, Catalog);
}
