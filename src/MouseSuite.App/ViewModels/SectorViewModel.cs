/*
 * Carries one sector's fixed index and direction name plus its observable action label, type and
 * params, which start as Unassigned and empty until a profile's actions are loaded into them.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MouseSuite.App.ViewModels;

public sealed partial class SectorViewModel : ObservableObject
{
    [ObservableProperty]
    private string _actionLabel = "Unassigned";

    [ObservableProperty]
    private string _actionType = string.Empty;

    [ObservableProperty]
    private string _actionParams = string.Empty;

    public int Index { get; }
    public string DirectionName { get; }

    public SectorViewModel(int index, string directionName)
    {
        Index = index;
        DirectionName = directionName;
    }
}
