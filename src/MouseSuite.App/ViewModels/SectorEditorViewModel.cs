using CommunityToolkit.Mvvm.ComponentModel;
using MouseSuite.App.Profiles.Mapping;
using MouseSuite.App.Services;
using Serilog;

namespace MouseSuite.App.ViewModels;

/// <summary>
/// The sector editor: the action type, label and the fields of each type, filled from a sector
/// with <see cref="ActionFormPayloadParser"/>, saved with <see cref="ActionFormPayloadBuilder"/>
/// and <see cref="SectorActionStore"/>. A payload error is shown in <see cref="ErrorMessage"/> and
/// nothing is saved.
/// </summary>
public sealed partial class SectorEditorViewModel : ObservableObject
{
    /// <summary>The action types in the editor's picker order.</summary>
    public static readonly IReadOnlyList<string> ActionTypes = ["SHORTCUT", "URL", "APP_LAUNCH", "MEDIA", "MACRO"];

    private readonly SectorActionStore _sectorActionStore;
    private readonly ILogger _logger;
    private readonly ActionFormMapper _mapper = new();
    private readonly ActionFormPayloadParser _parser;
    private readonly ActionFormPayloadBuilder _builder;

    [ObservableProperty]
    private int _sectorIndex;

    [ObservableProperty]
    private int _actionTypeIndex;

    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private string _keySequence = string.Empty;

    [ObservableProperty]
    private string _url = string.Empty;

    [ObservableProperty]
    private string _exePath = string.Empty;

    [ObservableProperty]
    private string _args = string.Empty;

    [ObservableProperty]
    private int _mediaSelectionIndex;

    [ObservableProperty]
    private string _macroText = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public SectorEditorViewModel(SectorActionStore sectorActionStore, ILogger logger)
    {
        _sectorActionStore = sectorActionStore;
        _logger = logger.ForContext<SectorEditorViewModel>();
        _parser = new ActionFormPayloadParser(_mapper);
        _builder = new ActionFormPayloadBuilder(_mapper);
    }

    public string ActionType => ActionTypes[Math.Clamp(ActionTypeIndex, 0, ActionTypes.Count - 1)];

    /// <summary>Fills the editor from a sector; a stored payload that cannot be parsed leaves the fields empty with the error shown.</summary>
    public void Load(SectorViewModel sector)
    {
        SectorIndex = sector.Index;
        ErrorMessage = string.Empty;
        var label = LocalizationService.IsUnassignedLabel(sector.ActionLabel) ? string.Empty : sector.ActionLabel;
        ActionFormModel form;
        try
        {
            form = _parser.Parse(sector.ActionType, label, sector.ActionParams);
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
            form = new ActionFormModel { Label = label };
        }

        ActionTypeIndex = Math.Max(0, ActionTypes.ToList().IndexOf(form.ActionType));
        Label = form.Label;
        KeySequence = form.ShortcutKeySequence;
        Url = form.Url;
        ExePath = form.ExePath;
        Args = form.Args;
        MediaSelectionIndex = _mapper.GetMediaSelectionIndex(form.MediaCommand);
        MacroText = _mapper.FormatMacroEditorText(form.MacroSteps);
    }

    /// <summary>Builds the payload and saves it for the sector; returns false, saving nothing, when the form is refused.</summary>
    public async Task<bool> SaveAsync(int profileId)
    {
        ErrorMessage = string.Empty;
        string payload;
        try
        {
            payload = _builder.Build(new ActionFormModel
            {
                ActionType = ActionType,
                Label = Label.Trim(),
                ShortcutKeySequence = KeySequence,
                Url = Url,
                ExePath = ExePath,
                Args = Args,
                MediaCommand = _mapper.GetMediaCommand(MediaSelectionIndex),
                MacroSteps = ActionType == "MACRO" ? _mapper.ParseMacroEditorText(MacroText) : []
            });
        }
        catch (InvalidOperationException ex)
        {
            // The form code's and the validator's errors are both InvalidOperationExceptions.
            ErrorMessage = ex.Message;
            return false;
        }

        // A blank label takes the type's name, so the sector never shows as unassigned.
        var label = string.IsNullOrWhiteSpace(Label) ? LocalizationService.GetActionTypeDisplayName(ActionType) : Label.Trim();
        await _sectorActionStore.SaveAsync(profileId, SectorIndex, ActionType, label, payload);
        _logger.Information("Sector action saved. ProfileId={ProfileId}, SectorIndex={SectorIndex}, ActionType={ActionType}", profileId, SectorIndex, ActionType);
        return true;
    }

    public Task ClearAsync(int profileId) => _sectorActionStore.ClearAsync(profileId, SectorIndex);
}
