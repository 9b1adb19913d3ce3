/*
 * Defines the flag values that record where a process-role configuration came from, and the
 * numbered error codes the parser reports. The source flags are separate bits, so one value can
 * mark several sources at once.
 */
using System;

namespace SOLVEDEX.Net.Contracts;

[Flags]
public enum ProcessRoleConfigSource
{
    None = 0,
    DefaultLocal = 1 << 0,
    Canonical = 1 << 1,
    LegacyAlias = 1 << 2,
    /// <summary>
    /// Both bits set gives the value 6, so a check for either flag alone still matches this value.
    /// </summary>
    CanonicalAndLegacyAlias = Canonical | LegacyAlias
}

/// <summary>
/// Stable parser diagnostics.
/// </summary>
public enum ProcessRoleParseErrorCode
{
    NONE = 0,
    ROLE_CONFLICT = 1,
    DUPLICATE_OPTION = 2,
    MISSING_VALUE = 3,
    UNKNOWN_RESERVED_OPTION = 4,
    UNKNOWN_OPTION = 5,
    INVALID_INPUT = 6,
    INPUT_TOO_LARGE = 7,
    INVALID_ROLE = 8,
    ENVIRONMENT_REQUIRED = 9,
    INVALID_ENVIRONMENT = 10,
    INVALID_ADDRESS = 11,
    INVALID_PORT = 12,
    TRANSPORT_SIDE_REQUIRED = 13,
    INVALID_TRANSPORT_SIDE = 14,
    ROLE_REQUIRED = 15,
    ENDPOINT_REQUIRED = 16,
    OPTION_NOT_ALLOWED_FOR_ROLE = 17,
    INVALID_TRANSPORT_KIND = 18
}
