/*
 * Holds one toolbar group: its items in order, its spacing, its visibility flag, and its
 * conversion back to ToolbarGroupModel. When built from a model, the items are created in
 * ascending Order and each item's click is routed to HandleItemClick. That handler makes the
 * selectable, non-independent items act as a radio set that can also be switched off entirely.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using GARVARIA.Domain.Models.Toolbar;

namespace GARVARIA.UI.ViewModels;

public class ToolbarGroupViewModel : ObservableObject
{
    private bool _isGroupVisible = true;

    public ToolbarGroupViewModel()
    {
    }

    /// <summary>
    /// A model with null or empty Items still sets the id, order and spacing, but the group ends up
    /// with no items.
    /// </summary>
    public ToolbarGroupViewModel(ToolbarGroupModel model, ChartViewModel chartViewModel)
    {
        Id = model.Id;
        Order = model.Order;
        Spacing = model.Spacing;

        if (model?.Items == null || model.Items.Count == 0)
            return;

        foreach (var itemModel in model.Items.OrderBy(i => i.Order))
        {
            var item = new ToolbarItemViewModel(itemModel, chartViewModel);
            item.OnClick += HandleItemClick;
            Items.Add(item);
        }
    }

    public string Id { get; set; } = string.Empty;
    public int Order { get; set; }
    /// <summary>
    /// The default of 4 applies only when the parameterless constructor is used; the model
    /// constructor overwrites it.
    /// </summary>
    public int Spacing { get; set; } = 4;

    public ObservableCollection<ToolbarItemViewModel> Items { get; } = new();

    public bool IsGroupVisible
    {
        get => _isGroupVisible;
        set => SetProperty(ref _isGroupVisible, value);
    }

    /// <summary>
    /// Take items A and B with B selected. Clicking A selects A and clears B. Clicking A again
    /// deselects it, leaving nothing selected. Non-selectable items and independent toggles are
    /// ignored here and never cleared.
    /// </summary>
    private void HandleItemClick(ToolbarItemViewModel clickedItem)
    {
        if (!clickedItem.IsSelectable)
            return;

        if (clickedItem.IsIndependentToggle)
            return;

        clickedItem.IsSelected = !clickedItem.IsSelected;

        foreach (var item in Items)
            if (item != clickedItem && item.IsSelectable && !item.IsIndependentToggle)
                item.IsSelected = false;
    }

    /// <summary>
    /// Items are written in their current collection order, and each item's own ToModel supplies
    /// its data.
    /// </summary>
    public ToolbarGroupModel ToModel()
    {
        return new ToolbarGroupModel
        {
            Id = Id,
            Order = Order,
            Spacing = Spacing,
            Items = Items.Select(i => i.ToModel()).ToList()
        };
    }
}
