/*
 * Holds the outcome of parsing a process role configuration: either a config or an error code. The
 * constructor is private, so the two factories decide which pairs can exist. Succeeded demands a
 * non-null config and sets the code to NONE. Failed demands a code other than NONE and leaves
 * Config null. ToSafeDiagnosticString passes a success on to the config's own diagnostic and
 * otherwise builds a fixed error line, so callers should test IsSuccess before reading Config.
 */
using System;

namespace SOLVEDEX.Net.Contracts
{
    public sealed class ProcessRoleParseResult
    {
        private ProcessRoleParseResult(
            bool isSuccess,
            ProcessRoleConfig config,
            ProcessRoleParseErrorCode errorCode)
        {
            IsSuccess = isSuccess;
            Config = config;
            ErrorCode = errorCode;
        }

        public bool IsSuccess
        {
            get;
        }
        public ProcessRoleConfig Config
        {
            get;
        }
        public ProcessRoleParseErrorCode ErrorCode
        {
            get;
        }

        /// <summary>
        /// A null config throws here instead of producing a success that would later fail when the
        /// diagnostic reads Config.
        /// </summary>
        internal static ProcessRoleParseResult Succeeded(ProcessRoleConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            return new ProcessRoleParseResult(
                true,
                config,
                ProcessRoleParseErrorCode.NONE);
        }

        /// <summary>
        /// NONE is refused, so every failed result carries an error code that means something, and
        /// IsSuccess alone decides whether Config is set.
        /// </summary>
        internal static ProcessRoleParseResult Failed(ProcessRoleParseErrorCode errorCode)
        {
            if (errorCode == ProcessRoleParseErrorCode.NONE)
            {
                throw new ArgumentException(
                    "A failed parse result requires an error code.",
                    "errorCode");
            }

            return new ProcessRoleParseResult(false, null, errorCode);
        }

        /// <summary>
        /// On success the output, and any exception for an unlisted enum value or a missing source
        /// bit, come from the config. On failure the result reads, for example,
        /// "PROCESS_ROLE_CONFIG status=ERROR error=MISSING_VALUE".
        /// </summary>
        public string ToSafeDiagnosticString()
        {
            if (IsSuccess)
            {
                return Config.ToSafeDiagnosticString();
            }

            return "PROCESS_ROLE_CONFIG status=ERROR error=" +
                GetErrorCodeName(ErrorCode);
        }

        /// <summary>
        /// Names come from an explicit switch instead of the enum's ToString, so the text stays
        /// fixed even if an enum member is renamed. An error code that is not listed throws
        /// ArgumentOutOfRangeException, so any new code must be added here.
        /// </summary>
        private static string GetErrorCodeName(ProcessRoleParseErrorCode errorCode)
        {
            switch (errorCode)
            {
                case ProcessRoleParseErrorCode.NONE:
                    return "NONE";
                case ProcessRoleParseErrorCode.ROLE_CONFLICT:
                    return "ROLE_CONFLICT";
                case ProcessRoleParseErrorCode.DUPLICATE_OPTION:
                    return "DUPLICATE_OPTION";
                case ProcessRoleParseErrorCode.MISSING_VALUE:
                    return "MISSING_VALUE";
                case ProcessRoleParseErrorCode.UNKNOWN_RESERVED_OPTION:
                    return "UNKNOWN_RESERVED_OPTION";
                case ProcessRoleParseErrorCode.UNKNOWN_OPTION:
                    return "UNKNOWN_OPTION";
                case ProcessRoleParseErrorCode.INVALID_INPUT:
                    return "INVALID_INPUT";
                case ProcessRoleParseErrorCode.INPUT_TOO_LARGE:
                    return "INPUT_TOO_LARGE";
                case ProcessRoleParseErrorCode.INVALID_ROLE:
                    return "INVALID_ROLE";
                case ProcessRoleParseErrorCode.ENVIRONMENT_REQUIRED:
                    return "ENVIRONMENT_REQUIRED";
                case ProcessRoleParseErrorCode.INVALID_ENVIRONMENT:
                    return "INVALID_ENVIRONMENT";
                case ProcessRoleParseErrorCode.INVALID_ADDRESS:
                    return "INVALID_ADDRESS";
                case ProcessRoleParseErrorCode.INVALID_PORT:
                    return "INVALID_PORT";
                case ProcessRoleParseErrorCode.TRANSPORT_SIDE_REQUIRED:
                    return "TRANSPORT_SIDE_REQUIRED";
                case ProcessRoleParseErrorCode.INVALID_TRANSPORT_SIDE:
                    return "INVALID_TRANSPORT_SIDE";
                case ProcessRoleParseErrorCode.ROLE_REQUIRED:
                    return "ROLE_REQUIRED";
                case ProcessRoleParseErrorCode.ENDPOINT_REQUIRED:
                    return "ENDPOINT_REQUIRED";
                case ProcessRoleParseErrorCode.OPTION_NOT_ALLOWED_FOR_ROLE:
                    return "OPTION_NOT_ALLOWED_FOR_ROLE";
                case ProcessRoleParseErrorCode.INVALID_TRANSPORT_KIND:
                    return "INVALID_TRANSPORT_KIND";
                default:
                    throw new ArgumentOutOfRangeException(
                        "errorCode",
                        errorCode,
                        "Unknown process role parse error code.");
            }
        }
    }
}
