/*
 * Builds a catalog of command descriptors and stores each one in _descriptors under its Name.
 * RegisterCommands creates each UiCommandDescriptor from text returned by Messages, a list of
 * UiCommandParameterDto entries, one of two kinds of string array, and a Normalize* method group
 * that the descriptor carries. One descriptor is cloned from another with a with expression, and
 * four come from the CreateSimpleCommand helper. After these 21 descriptors are stored, control
 * passes to RegisterRemainingCommands, which registers the rest of the catalog into the same
 * store.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Engine;
using Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

/// <summary>
/// UI automation command catalog and bridge state.
/// </summary>
public sealed partial class UiControlService
{
    /// <summary>
    /// String constants for members of this partial class; because they are const, they are fixed
    /// at compile time and need no instance.
    /// </summary>
    private const string ctrader = "ctrader";
    private const string newWindow = "newWindow";
    private const string mainWindow = "mainWindow";
    private const string primary = "primary";
    private const string desktopWindow = "welvoro-desktop-primary";
    private const string candlestick = "candlestick";
    private const string oneMinute = "1m";

    /// <summary>
    /// These three are readonly, so once a constructor or initializer sets them they keep the same
    /// instance for the service's lifetime; RegisterCommands reads none of them.
    /// </summary>
    private readonly WebSocketHandler _wsHandler;
    private readonly IOptions<WelvoroConfiguration> _config;
    private readonly ILogger<UiControlService> _logger;
    /// <summary>
    /// Holds a JsonElement together with the DateTime it was stored. Because both sit in one
    /// nullable tuple, a single assignment replaces the snapshot and its timestamp together, and
    /// null means nothing is held.
    /// </summary>
    private (JsonElement Snapshot, DateTime CachedAt)? _chartSnapshotCache;

    /// <summary>
    /// Fills _descriptors with 21 descriptors, then hands over to RegisterRemainingCommands. Each
    /// Messages call here runs once, when this method runs, and the descriptors keep the strings
    /// those calls returned at that moment.
    /// </summary>
    private void RegisterCommands()
    {
        // The largest descriptor, with 23 parameters. Only the first, named by Messages.JL(), is
        // Required, and five carry a Default. The last two, Messages.aou() and Messages.BPQ(),
        // appear with the same type, description and default in the element, payload, listed and
        // extended descriptors. The default of Messages.aou() is the same Messages.BPc() value
        // that opens the pair array these commands share.
        var mainCommand = new UiCommandDescriptor(
            Messages.BPb(),
            Messages.BPC(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.JL(), Type = Messages.Bl(), Required = true, Description = Messages.BPd() },
                new UiCommandParameterDto { Name = Messages.api(), Type = Messages.Bl(), Description = Messages.BPE(), Default = Messages.cG() },
                new UiCommandParameterDto { Name = Messages.aBg(), Type = Messages.Bl(), Description = Messages.BPe(), Default = Messages.mB() },
                new UiCommandParameterDto { Name = Messages.aBh(), Type = Messages.Bl(), Description = Messages.BPF() },
                new UiCommandParameterDto { Name = Messages.aBi(), Type = Messages.Bl(), Description = Messages.BPf() },
                new UiCommandParameterDto { Name = Messages.Bbn(), Type = Messages.Bl(), Description = Messages.BPG(), Default = Messages.att() },
                new UiCommandParameterDto { Name = Messages.BbO(), Type = Messages.BN(), Description = Messages.BPg() },
                new UiCommandParameterDto { Name = Messages.Lv(), Type = Messages.BmS(), Description = Messages.BPH() },
                new UiCommandParameterDto { Name = Messages.BPh(), Type = Messages.Bl(), Description = Messages.BPI() },
                new UiCommandParameterDto { Name = Messages.qv(), Type = Messages.BmK(), Description = Messages.BPi() },
                new UiCommandParameterDto { Name = Messages.aBY(), Type = Messages.Bl(), Description = Messages.BPJ() },
                new UiCommandParameterDto { Name = Messages.qW(), Type = Messages.BM(), Description = Messages.BPj() },
                new UiCommandParameterDto { Name = Messages.abD(), Type = Messages.Bl(), Description = Messages.BPK() },
                new UiCommandParameterDto { Name = Messages.aKv(), Type = Messages.Bl(), Description = Messages.BPk() },
                new UiCommandParameterDto { Name = Messages.abE(), Type = Messages.Bl(), Description = Messages.BPL() },
                new UiCommandParameterDto { Name = Messages.abe(), Type = Messages.Bn(), Description = Messages.BPl() },
                new UiCommandParameterDto { Name = Messages.abF(), Type = Messages.Bl(), Description = Messages.BPM() },
                new UiCommandParameterDto { Name = Messages.abf(), Type = Messages.Bl(), Description = Messages.BPm() },
                new UiCommandParameterDto { Name = Messages.abG(), Type = Messages.BN(), Description = Messages.BPN() },
                new UiCommandParameterDto { Name = Messages.BPn(), Type = Messages.Bl(), Description = Messages.BPO() },
                new UiCommandParameterDto { Name = Messages.BPo(), Type = Messages.Bl(), Description = Messages.BPP() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() }
            ],
            NormalizeMain);

        // First of six element descriptors with one shape: a Required Messages.BlY() parameter
        // with a shared description, a Messages.dF() parameter whose description differs per
        // command, a parameter defaulting to Messages.Cz(), one command-specific parameter of type
        // Messages.Bl(), then the two shared trailing parameters. Here the specific parameter is
        // Messages.ig(), which the fourth element descriptor also uses with a different
        // description.
        var firstElementCommand = new UiCommandDescriptor(
            Messages.BPR(),
            Messages.BPr(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.BlY(), Type = Messages.Bl(), Required = true, Description = Messages.BPS() },
                new UiCommandParameterDto { Name = Messages.dF(), Type = Messages.BMD(), Description = Messages.BPs() },
                new UiCommandParameterDto { Name = Messages.BPT(), Type = Messages.BM(), Description = Messages.BPt(), Default = Messages.Cz() },
                new UiCommandParameterDto { Name = Messages.ig(), Type = Messages.Bl(), Description = Messages.BPU() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() }
            ],
            NormalizeFirstElement);

        // Differs from the first element descriptor in three ways. It has its own Messages.dF()
        // description. It names the defaulted parameter Messages.BPW() instead of Messages.BPT(),
        // while keeping that parameter's description and default. Its specific parameter is
        // Messages.Jk().
        var secondElementCommand = new UiCommandDescriptor(
            Messages.BPu(),
            Messages.BPV(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.BlY(), Type = Messages.Bl(), Required = true, Description = Messages.BPS() },
                new UiCommandParameterDto { Name = Messages.dF(), Type = Messages.BMD(), Description = Messages.BPv() },
                new UiCommandParameterDto { Name = Messages.BPW(), Type = Messages.BM(), Description = Messages.BPt(), Default = Messages.Cz() },
                new UiCommandParameterDto { Name = Messages.Jk(), Type = Messages.Bl(), Description = Messages.BPw() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() }
            ],
            NormalizeSecondElement);

        // Uses Messages.BPT() for the defaulted parameter and Messages.gs(), with description
        // Messages.BPy(), as its specific parameter; the fifth element descriptor repeats that
        // specific parameter exactly.
        var thirdElementCommand = new UiCommandDescriptor(
            Messages.BPX(),
            Messages.BPx(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.BlY(), Type = Messages.Bl(), Required = true, Description = Messages.BPS() },
                new UiCommandParameterDto { Name = Messages.dF(), Type = Messages.BMD(), Description = Messages.BPY() },
                new UiCommandParameterDto { Name = Messages.BPT(), Type = Messages.BM(), Description = Messages.BPt(), Default = Messages.Cz() },
                new UiCommandParameterDto { Name = Messages.gs(), Type = Messages.Bl(), Description = Messages.BPy() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() }
            ],
            this.NormalizeThirdElement);

        // Has the same parameter names as the first element descriptor, including Messages.ig();
        // only the texts differ (Messages.BpA() and Messages.Bpa()), so callers pass the same
        // argument names to both commands.
        var fourthElementCommand = new UiCommandDescriptor(
            Messages.BPZ(),
            Messages.BPz(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.BlY(), Type = Messages.Bl(), Required = true, Description = Messages.BPS() },
                new UiCommandParameterDto { Name = Messages.dF(), Type = Messages.BMD(), Description = Messages.BpA() },
                new UiCommandParameterDto { Name = Messages.BPT(), Type = Messages.BM(), Description = Messages.BPt(), Default = Messages.Cz() },
                new UiCommandParameterDto { Name = Messages.ig(), Type = Messages.Bl(), Description = Messages.Bpa() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() }
            ],
            NormalizeFourthElement);

        // Combines the Messages.BPW() name of the second element descriptor with the Messages.gs()
        // parameter of the third, so its set of parameter names fully matches neither of them.
        var fifthElementCommand = new UiCommandDescriptor(
            Messages.BpB(),
            Messages.Bpb(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.BlY(), Type = Messages.Bl(), Required = true, Description = Messages.BPS() },
                new UiCommandParameterDto { Name = Messages.dF(), Type = Messages.BMD(), Description = Messages.BpC() },
                new UiCommandParameterDto { Name = Messages.BPW(), Type = Messages.BM(), Description = Messages.BPt(), Default = Messages.Cz() },
                new UiCommandParameterDto { Name = Messages.gs(), Type = Messages.Bl(), Description = Messages.BPy() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() }
            ],
            this.NormalizeFifthElement);

        // The only element descriptor whose specific parameter is Messages.BpE(); its other
        // parameter names follow the first element descriptor.
        var sixthElementCommand = new UiCommandDescriptor(
            Messages.Bpc(),
            Messages.BpD(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.BlY(), Type = Messages.Bl(), Required = true, Description = Messages.BPS() },
                new UiCommandParameterDto { Name = Messages.dF(), Type = Messages.BMD(), Description = Messages.Bpd() },
                new UiCommandParameterDto { Name = Messages.BPT(), Type = Messages.BM(), Description = Messages.BPt(), Default = Messages.Cz() },
                new UiCommandParameterDto { Name = Messages.BpE(), Type = Messages.Bl(), Description = Messages.Bpe() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() }
            ],
            NormalizeSixthElement);

        // Four parameters. The first, named by Messages.BpG() with type Messages.BMD(), is
        // Required and the rest are optional. The derived descriptor below starts from this one
        // and drops that first parameter.
        var payloadCommand = new UiCommandDescriptor(
            Messages.BpF(),
            Messages.Bpf(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.BpG(), Type = Messages.BMD(), Required = true, Description = Messages.Bpg() },
                new UiCommandParameterDto { Name = Messages.BPT(), Type = Messages.BM(), Description = Messages.BpH(), Default = Messages.Cz() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() }
            ],
            NormalizePayload);

        // The with expression copies payloadCommand and replaces four members. Anything not
        // listed, such as the array from the third constructor argument, is copied by reference,
        // so both descriptors share it. The filter removes every parameter whose Name equals
        // Messages.BpG() ignoring case, so the Required one always goes and the optional ones stay
        // unless their names also match. ToList builds a new list, which leaves payloadCommand's
        // own Parameters untouched.
        var derivedPayloadCommand = payloadCommand with
        {
            Name = Messages.Bph(),
            Description = Messages.BpI(),
            Parameters = payloadCommand.Parameters.Where((UiCommandParameterDto p) => !string.Equals(p.Name, Messages.BpG(), StringComparison.OrdinalIgnoreCase)).ToList(),
            Normalize = NormalizeDerivedPayload
        };

        // First of the descriptors that use the one-element array {Messages.aKu()} instead of the
        // shared pair. None of these carry the Messages.aou() and Messages.BPQ() parameters. Two
        // of this descriptor's three parameters are Required.
        var desktopQueryCommand = new UiCommandDescriptor(
            Messages.Bpi(),
            Messages.BpJ(),
            new[] { Messages.aKu() },
            [
                new UiCommandParameterDto { Name = Messages.aal(), Type = Messages.Bl(), Required = true, Description = Messages.Bpj() },
                new UiCommandParameterDto { Name = Messages.BMn(), Type = Messages.Bl(), Required = true, Description = Messages.BpK() },
                new UiCommandParameterDto { Name = Messages.ajM(), Type = Messages.BmK(), Description = Messages.Bpk() }
            ],
            NormalizeDesktopQuery);

        // Ten parameters, three of them Required: Messages.aal(), Messages.ayC() and
        // Messages.BMn(). The query descriptor also uses Messages.aal() and Messages.BMn(), with
        // other descriptions. The seven optional parameters mix the types Messages.Bl(),
        // Messages.BN() and Messages.Bn().
        var desktopActionCommand = new UiCommandDescriptor(
            Messages.BpL(),
            Messages.Bpl(),
            new[] { Messages.aKu() },
            [
                new UiCommandParameterDto { Name = Messages.aal(), Type = Messages.Bl(), Required = true, Description = Messages.Bpj() },
                new UiCommandParameterDto { Name = Messages.ayC(), Type = Messages.Bl(), Required = true, Description = Messages.BpM() },
                new UiCommandParameterDto { Name = Messages.BMn(), Type = Messages.Bl(), Required = true, Description = Messages.Bpm() },
                new UiCommandParameterDto { Name = Messages.np(), Type = Messages.Bl(), Description = Messages.BpN() },
                new UiCommandParameterDto { Name = Messages.ni(), Type = Messages.BN(), Description = Messages.Bpn() },
                new UiCommandParameterDto { Name = Messages.BpO(), Type = Messages.Bn(), Description = Messages.Bpo() },
                new UiCommandParameterDto { Name = Messages.BpP(), Type = Messages.Bn(), Description = Messages.Bpp() },
                new UiCommandParameterDto { Name = Messages.BpQ(), Type = Messages.BN(), Description = Messages.Bpq() },
                new UiCommandParameterDto { Name = Messages.BpR(), Type = Messages.BN(), Description = Messages.Bpr() },
                new UiCommandParameterDto { Name = Messages.BpS(), Type = Messages.Bl(), Description = Messages.Bps() }
            ],
            NormalizeDesktopAction);

        // Four descriptors built by CreateSimpleCommand from one pair of Messages texts each;
        // their array, parameters and normalizer come from that helper, not from this method.
        var firstSimpleCommand = CreateSimpleCommand(Messages.BpT(), Messages.Bpt());
        var secondSimpleCommand = CreateSimpleCommand(Messages.BpU(), Messages.Bpu());
        var thirdSimpleCommand = CreateSimpleCommand(Messages.BpV(), Messages.Bpv());
        var fourthSimpleCommand = CreateSimpleCommand(Messages.BpW(), Messages.Bpw());

        // The description is assembled once, here. If ListedValues held a, b and c, it would read
        // Messages.Bpx() + "3" + Messages.BpY() + "a" + Messages.BC() + "b" + Messages.BC() + "c"
        // + Messages.Bc(); with no entries it would be Messages.Bpx() + "0" + Messages.BpY() +
        // Messages.Bc(). The Required parameter's description joins the same values, so both texts
        // reflect ListedValues as it was when RegisterCommands ran. Messages.aal() is appended as
        // an optional parameter after the two shared trailing ones.
        var listedCommand = new UiCommandDescriptor(
            Messages.BpX(),
            $"{Messages.Bpx()}{ListedValues.Length}{Messages.BpY()}" + string.Join(Messages.BC(), ListedValues) + Messages.Bc(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.Bpy(), Type = Messages.Bl(), Required = true, Description = Messages.BpZ() + string.Join(Messages.BC(), ListedValues) + Messages.Bc() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() },
                new UiCommandParameterDto { Name = Messages.aal(), Type = Messages.Bl(), Description = Messages.Bpz() }
            ],
            NormalizeListed);

        // Twenty parameters, none marked Required. Messages.api() has default Messages.GO() and
        // description Messages.BQn() here, while the main descriptor gives the same name default
        // Messages.cG(). Messages.jc() is optional here but Required in the desktop input
        // descriptor.
        var extendedCommand = new UiCommandDescriptor(
            Messages.BQA(),
            Messages.BQa(),
            new[] { Messages.BPc(), Messages.BPD() },
            [
                new UiCommandParameterDto { Name = Messages.BQB(), Type = Messages.Bl(), Description = Messages.BQb() },
                new UiCommandParameterDto { Name = Messages.cK(), Type = Messages.BMD(), Description = Messages.BQC() },
                new UiCommandParameterDto { Name = Messages.BQc(), Type = Messages.Bl(), Description = Messages.BQD() },
                new UiCommandParameterDto { Name = Messages.BQd(), Type = Messages.BMD(), Description = Messages.BQE() },
                new UiCommandParameterDto { Name = Messages.RB(), Type = Messages.Bl(), Description = Messages.BQe() },
                new UiCommandParameterDto { Name = Messages.JB(), Type = Messages.BmS(), Description = Messages.BQF() },
                new UiCommandParameterDto { Name = Messages.BQf(), Type = Messages.BmS(), Description = Messages.BQG() },
                new UiCommandParameterDto { Name = Messages.BQg(), Type = Messages.BmS(), Description = Messages.BQH() },
                new UiCommandParameterDto { Name = Messages.BQh(), Type = Messages.BmS(), Description = Messages.BQI() },
                new UiCommandParameterDto { Name = Messages.BQi(), Type = Messages.BmS(), Description = Messages.BQJ() },
                new UiCommandParameterDto { Name = Messages.BQj(), Type = Messages.BMD(), Description = Messages.BQK() },
                new UiCommandParameterDto { Name = Messages.jc(), Type = Messages.Bl(), Description = Messages.BQk(), Default = Messages.BQL() },
                new UiCommandParameterDto { Name = Messages.BQl(), Type = Messages.Bl(), Description = Messages.BQM() },
                new UiCommandParameterDto { Name = Messages.BQm(), Type = Messages.BM(), Description = Messages.BQN(), Default = Messages.Cz() },
                new UiCommandParameterDto { Name = Messages.api(), Type = Messages.Bl(), Description = Messages.BQn(), Default = Messages.GO() },
                new UiCommandParameterDto { Name = Messages.BQO(), Type = Messages.Bl(), Description = Messages.BQo(), Default = Messages.dd() },
                new UiCommandParameterDto { Name = Messages.BQP(), Type = Messages.BM(), Description = Messages.BQp(), Default = Messages.NU() },
                new UiCommandParameterDto { Name = Messages.BQQ(), Type = Messages.Bn(), Description = Messages.BQq(), Default = Messages.BQR() },
                new UiCommandParameterDto { Name = Messages.aou(), Type = Messages.Bl(), Description = Messages.BPp(), Default = Messages.BPc() },
                new UiCommandParameterDto { Name = Messages.BPQ(), Type = Messages.BM(), Description = Messages.BPq(), Default = Messages.NU() }
            ],
            this.NormalizeExtended);

        // Four parameters, three Required; only the Messages.BlP() parameter, of type
        // Messages.Bn(), may be left out.
        var desktopInputCommand = new UiCommandDescriptor(
            Messages.BQr(),
            Messages.BQS(),
            new[] { Messages.aKu() },
            [
                new UiCommandParameterDto { Name = Messages.iX(), Type = Messages.Bl(), Required = true, Description = Messages.BQs() },
                new UiCommandParameterDto { Name = Messages.jc(), Type = Messages.Bl(), Required = true, Description = Messages.BQT() },
                new UiCommandParameterDto { Name = Messages.BlP(), Type = Messages.Bn(), Description = Messages.BQt() },
                new UiCommandParameterDto { Name = Messages.BnX(), Type = Messages.BMD(), Required = true, Description = Messages.BQU() }
            ],
            NormalizeDesktopInput);

        // Takes no arguments. Array.Empty returns a shared cached empty array, so no new array is
        // allocated.
        var desktopListCommand = new UiCommandDescriptor(
            Messages.BQu(),
            Messages.BQV(),
            new[] { Messages.aKu() },
            Array.Empty<UiCommandParameterDto>(),
            NormalizeDesktopList);

        // This and the next descriptor share a one-parameter shape, a Required Messages.BMJ()
        // parameter of type Messages.Bl(); they differ only in their texts and in the normalizer
        // they carry.
        var firstDesktopTargetCommand = new UiCommandDescriptor(
            Messages.BQv(),
            Messages.BQW(),
            new[] { Messages.aKu() },
            [new UiCommandParameterDto { Name = Messages.BMJ(), Type = Messages.Bl(), Required = true, Description = Messages.BQw() }],
            NormalizeFirstDesktopTarget);

        var secondDesktopTargetCommand = new UiCommandDescriptor(
            Messages.BQX(),
            Messages.BQx(),
            new[] { Messages.aKu() },
            [new UiCommandParameterDto { Name = Messages.BMJ(), Type = Messages.Bl(), Required = true, Description = Messages.BQY() }],
            NormalizeSecondDesktopTarget);

        // Each descriptor is stored under its own Name. With dictionary-style indexer assignment,
        // a later assignment under an equal key replaces the earlier entry instead of throwing, so
        // if two names here ever matched, the later line would win.
        this._descriptors[mainCommand.Name] = mainCommand;
        this._descriptors[firstElementCommand.Name] = firstElementCommand;
        this._descriptors[secondElementCommand.Name] = secondElementCommand;
        this._descriptors[thirdElementCommand.Name] = thirdElementCommand;
        this._descriptors[fourthElementCommand.Name] = fourthElementCommand;
        this._descriptors[fifthElementCommand.Name] = fifthElementCommand;
        this._descriptors[sixthElementCommand.Name] = sixthElementCommand;
        this._descriptors[payloadCommand.Name] = payloadCommand;
        // The derived descriptor gets its own entry only because the with expression replaced its
        // Name; with the old name, this line would overwrite payloadCommand's entry.
        this._descriptors[derivedPayloadCommand.Name] = derivedPayloadCommand;
        this._descriptors[desktopQueryCommand.Name] = desktopQueryCommand;
        this._descriptors[desktopActionCommand.Name] = desktopActionCommand;
        this._descriptors[firstSimpleCommand.Name] = firstSimpleCommand;
        this._descriptors[secondSimpleCommand.Name] = secondSimpleCommand;
        this._descriptors[thirdSimpleCommand.Name] = thirdSimpleCommand;
        this._descriptors[fourthSimpleCommand.Name] = fourthSimpleCommand;
        this._descriptors[listedCommand.Name] = listedCommand;
        this._descriptors[extendedCommand.Name] = extendedCommand;
        this._descriptors[desktopInputCommand.Name] = desktopInputCommand;
        this._descriptors[desktopListCommand.Name] = desktopListCommand;
        this._descriptors[firstDesktopTargetCommand.Name] = firstDesktopTargetCommand;
        this._descriptors[secondDesktopTargetCommand.Name] = secondDesktopTargetCommand;

        // Runs after all 21 entries above are in place, so the rest of the catalog goes into the
        // same _descriptors, where these entries already exist.
        this.RegisterRemainingCommands();
    }
}
