/*
 * Holds the texts used when an instrument identity is checked. There are four error messages, for
 * an empty, too long, wrongly scoped or unrecognised identity, and five camel-case names of the
 * components an identity must have. It also holds a shared message for an empty component, plus
 * the padding suffixes and error message for components written in base64url.
 */
namespace WELVORO.Core.Models;

/// <summary>Texts of the engine's instrument identity.</summary>
internal static class Props
{
    internal static class XA
    {
        internal static class Engine
        {
            internal const string InstrumentIdentityMustNotBeEmpty = "Instrument identity must not be empty.";
            internal const string InstrumentIdentityIsTooLong = "Instrument identity is too long.";
            internal const string InstrumentIdentityHasAnInvalidExecutionScope = "Instrument identity has an invalid execution scope.";
            internal const string InstrumentIdentityHasAnUnsupportedFormat = "Instrument identity has an unsupported format.";
            /// <summary>
            /// These five are parameter-style names, not sentences, one for each required component
            /// of the identity.
            /// </summary>
            internal const string InstrumentIdentityRequestIdRequired = "requestInstrumentId";
            internal const string InstrumentIdentityExecutionAccountIdRequired = "executionAccountId";
            internal const string InstrumentIdentityExecutionBrokerIdRequired = "executionBrokerId";
            internal const string InstrumentIdentityExecutionBrokerAccountIdRequired = "executionBrokerAccountId";
            internal const string InstrumentIdentityDataFeedIdRequired = "dataFeedId";
            internal const string RequiredInstrumentIdentityComponentMustNotBeEmpty = "A required instrument identity component must not be empty.";
            /// <summary>
            /// Base64url text often leaves out its trailing padding. A length with remainder 3
            /// after division by four needs one "=", and remainder 2 needs "=="; for example, a
            /// 6-character component becomes 8 characters with "==".
            /// </summary>
            internal const string InstrumentIdentityPaddingSuffix = "=";
            internal const string InstrumentIdentityDoublePaddingSuffix = "==";
            internal const string InstrumentIdentityComponentHasInvalidBase64UrlEncoding = "Instrument identity component has an invalid base64url encoding.";
        }
    }
}
