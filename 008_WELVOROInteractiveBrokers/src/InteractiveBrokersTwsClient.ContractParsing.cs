/*
 * Turns a symbol string into a ContractDescriptor, and turns raw contract fields back into a
 * symbol-like key, maps security types to AssetClass, and checks expiry data. ParseContract trims
 * the text and removes one of two trailing suffixes. It then tries, in order, a crypto-only path,
 * three suffix-marked forms, a currency pair, and finally a plain uppercased symbol. TrySplitPair
 * and IsCurrencyCode decide the pair cases using a fixed list of fifteen codes. ParseExpiryRange
 * and EnsureNotExpired throw rather than return partial results when expiry data is unusable.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Resources;
using Trading;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient,
        IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource,
        ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource,
        IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities,
        ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource,
        ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<
        ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy,
        ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream{

        /// <summary>
        /// The checks run in a fixed order, and the first one that matches returns. A symbol with
        /// one of the suffixes is never tried as a bare pair, and the plain-symbol form is reached
        /// only when nothing else matched.
        /// </summary>
        private ContractDescriptor ParseContract(string symbol) {
            string text = symbol.Trim();
            string[] suffixes = new string[2] {
                Messages.Hc(),
                Messages.HD()
            };
            int index = 0;
            // The loop stops at the first suffix that matches, case-insensitively, so at most one
            // suffix is removed, and only once.
            while(index<suffixes.Length) {
                string suffix = suffixes[index];
                if(text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) {
                    string current = text;
                    int suffixLength = suffix.Length;
                    text=current.Substring(0, current.Length - suffixLength);
                    break;
                }
                index++;
            }

            // In crypto-only mode every symbol must parse as a crypto pair. Any other input throws
            // ArgumentException instead of falling through to the later forms.
            if(configuration.CryptoOnly) {
                if(InteractiveBrokersCryptoRules.TryParsePair(text, out string pair)) {
                    return new ContractDescriptor(pair, Messages.Dp(), Messages.al(), Messages.cl());
                }

                throw new ArgumentException(Messages.Hd(), Messages.du());
            }

            if(text.EndsWith(Messages.HE(), StringComparison.OrdinalIgnoreCase)) {
                // Removes exactly the last four characters. The rest must split on '@' into
                // exactly two parts; a stem with no '@' or with several of them throws.
                string stem = text.Substring(0, text.Length - 4);
                string[] parts = stem.Split('@');
                if(parts.Length!=2) {
                    throw new ArgumentException(Messages.He(), Messages.du());
                }

                // The first part must be non-blank and free of control characters, and the second
                // must pass IsAlphanumeric. Both parts are trimmed and uppercased when the
                // descriptor is built.
                if(string.IsNullOrWhiteSpace(parts[0])||parts[0].Any(char.IsControl)||!IsAlphanumeric(parts[1])) {
                    throw new ArgumentException(Messages.He(), Messages.du());
                }

                return new ContractDescriptor(parts[0].Trim().ToUpperInvariant(), Messages.eL(), Messages.cl(), parts[1]
                    .Trim()
                    .ToUpperInvariant());
            }

            if(text.EndsWith(Messages.O(), StringComparison.OrdinalIgnoreCase)) {
                string stem = text.Substring(0, text.Length - 4).ToUpperInvariant();
                // If the stem is two distinct known currency codes, it is split into base and
                // quote. Otherwise the whole stem becomes the symbol, with fixed values for the
                // other fields.
                if(TrySplitPair(stem, out string baseCurrency, out string quoteCurrency)) {
                    return new ContractDescriptor(baseCurrency, Messages.f(), quoteCurrency, Messages.cl());
                }

                return new ContractDescriptor(stem, Messages.f(), Messages.cl(), Messages.cl());
            }

            if(text.EndsWith(Messages.aC(), StringComparison.OrdinalIgnoreCase)) {
                return new ContractDescriptor(text.Substring(0, text.Length - 4).ToUpperInvariant(), Messages.Df(), Messages.cl(), Messages.cl());
            }

            // Text without a suffix that splits into two distinct known currency codes becomes a
            // pair descriptor of this security type. Anything else is uppercased and given the
            // default type.
            if(TrySplitPair(text, out string first, out string second)) {
                return new ContractDescriptor(first, Messages.EI(), second, Messages.cl());
            }

            return new ContractDescriptor(text.ToUpperInvariant(), Messages.aX(), Messages.cl(), Messages.cl());
        }


        /// <summary>
        /// Rebuilds a key from the raw contract's fields according to its security type. It appends
        /// the same marker strings that ParseContract checks for, and an unknown type yields just
        /// the first symbol field.
        /// </summary>
        private static string BuildRawKey(object raw) {
            string key;
            string secType = ValueReader.ReadText(raw, Messages.HF());
            if(secType==Messages.f()) {
                // The second field is appended only when both fields are known currency codes.
                // Otherwise a fixed value is used in its place.
                key=ValueReader.ReadText(raw, Messages.Hf())+((IsCurrencyCode(ValueReader.ReadText(raw, Messages.Hf()))&&IsCurrencyCode(ValueReader.ReadText(raw, Messages.HG()))) ? ValueReader.ReadText(raw, Messages.HG()) : Messages.cl())+Messages.O();
            } else if(secType==Messages.Df()) {
                key=ValueReader.ReadText(raw, Messages.Hf())+Messages.aC();
            } else if(secType==Messages.EI()) {
                key=ValueReader.ReadText(raw, Messages.Hf())+ValueReader.ReadText(raw, Messages.HG());
            } else if(secType==Messages.Dp()) {
                key=ValueReader.ReadText(raw, Messages.Hf())+Messages.EK()+ValueReader.ReadText(raw, Messages.HG());
            } else if(secType==Messages.eL()) {
                key=ValueReader.ReadText(raw, Messages.Hg())+Messages.dd()+ValueReader.ReadText(raw, Messages.HH())+Messages.HE();
            } else {
                key=ValueReader.ReadText(raw, Messages.Hf());
            }

            return key;
        }


        /// <summary>
        /// Two different security types both map to Equity. Any type not listed throws
        /// NotSupportedException, with the type included in the message.
        /// </summary>
        private static AssetClass ToAssetClass(string secType) {
            AssetClass result;
            if(secType==Messages.aX()) {
                result=AssetClass.Equity;
            } else if(secType==Messages.EI()) {
                result=AssetClass.Forex;
            } else if(secType==Messages.f()) {
                result=AssetClass.CFD;
            } else if(secType==Messages.Df()) {
                result=AssetClass.Equity;
            } else if(secType==Messages.Dp()) {
                result=AssetClass.Crypto;
            } else if(secType==Messages.eL()) {
                result=AssetClass.Future;
            } else {
                throw new NotSupportedException(Messages.Hh()+secType+Messages.aE());
            }

            return result;
        }


        /// <summary>
        /// Null returns false. Otherwise the code must exactly match, case-sensitively, one of
        /// fifteen fixed values.
        /// </summary>
        private static bool IsCurrencyCode(string code) {
            if(code==null) {
                return false;
            }

            return code==Messages.aJ()||code==Messages.ae()||code==Messages.aK()||code==Messages.ai()||code==Messages.aM()
                ||code==Messages.aG()||code==Messages.af()||code==Messages.ak()||code==Messages.aj()||code==Messages.al()
                ||code==Messages.aF()||code==Messages.aH()||code==Messages.aL()||code==Messages.aI()||code==Messages.ah();
        }


        /// <summary>
        /// Removes two separator strings and uppercases the result, which must then be exactly six
        /// characters long. For example, a seven-character result sets both outputs to the fixed
        /// fallback and returns false; so does a pair whose two halves are the same.
        /// </summary>
        private static bool TrySplitPair(string pair, out string baseCurrency, out string quoteCurrency) {
            string v = pair.Replace(Messages.EK(), Messages.cl()).Replace(Messages.aE(), Messages.cl())
                .ToUpperInvariant();
            baseCurrency=((v.Length==6) ? v.Substring(0, 3) : Messages.cl());
            quoteCurrency=((v.Length==6) ? v.Substring(3) : Messages.cl());
            return IsCurrencyCode(baseCurrency) && IsCurrencyCode(quoteCurrency) && baseCurrency!=quoteCurrency;
        }


        /// <summary>
        /// Blank input returns false, and one reserved value is rejected regardless of case. Every
        /// character must pass IsSymbolCharacter.
        /// </summary>
        private static bool IsAlphanumeric(string value) {
            if(!string.IsNullOrWhiteSpace(value)) {
                return !value.Equals(Messages.HI(), StringComparison.OrdinalIgnoreCase) && value.All(DelegateCache.Instance.IsSymbolCharacter);
            }

            return false;
        }


        /// <summary>
        /// An eight-character expiry is parsed as the start date. A six-character expiry gets a
        /// fixed suffix appended before parsing and becomes the end date. Any other length, or a
        /// parse failure, throws InvalidDataException naming the conid.
        /// </summary>
        private static (DateOnly? start, DateOnly? end) ParseExpiryRange(object contract, object details, long conid) {
            string expiry = ValueReader.ReadText(contract, Messages.Hi());
            DateOnly? start = default;
            DateOnly? end = default;
            if(expiry.Length==8&&DateOnly.TryParseExact(expiry, Messages.cw(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly value)) {
                start=value;
            } else if(expiry.Length==6&&DateOnly.TryParseExact(expiry+Messages.HJ(), Messages.cw(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly month)) {
                end=month;
            } else {
                throw new InvalidDataException(
                    $"{Messages.Hj()}{conid}{Messages.HK()}");
            }

            // An empty details date is skipped. A non-empty one must parse with the same format,
            // or the method throws.
            string text = ValueReader.ReadText(details, Messages.Hk());
            if(text.Length>0) {
                if(!DateOnly.TryParseExact(text, Messages.cw(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date)) {
                    throw new InvalidDataException(
                        $"{Messages.Hj()}{conid}{Messages.HL()}");
                }

                // The earlier of the two dates becomes the start. For example, if the expiry set
                // the start and the details date is earlier, the details date wins. If the expiry
                // was the six-character form, the start was never set, so the details date becomes
                // the start.
                start=(start.HasValue && start.Value<date) ? start : date;
            }

            return (start: start, end: end);
        }


        /// <summary>
        /// Either flag on its own blocks trading. The message includes the contract's name.
        /// </summary>
        private static void EnsureNotExpired(ContractDetails contract) {
            if(contract.IsExpired||contract.IsExpiryUncertainForTrading) {
                throw new InvalidOperationException(
                    Messages.Hl()+contract.Name+Messages.HM());
            }
        }
    }
}
