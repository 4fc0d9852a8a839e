/*
 * Pairs one game definition with a selection flag that the toolkit exposes as an observable
 * IsSelected property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ModManager.Models;

namespace ModManager.ViewModels;

public partial class GameCardViewModel : ViewModelBase
{
    public GameDefinition Game { get; }

    [ObservableProperty]
    private bool _isSelected;

    public GameCardViewModel(GameDefinition game, bool isSelected = false)
    {
        Game = game;
        // Setting the field directly raises no change notification during construction.
        _isSelected = isSelected;
    }
}
