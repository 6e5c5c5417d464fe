/*
 * Wraps a toolbar row model for binding: the constructor copies its id and order and adds one
 * group view model per model group, all sharing the given chart view model. ToModel rebuilds a row
 * model from the current values and groups.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;
using GARVARIA.Domain.Models.Toolbar;

namespace GARVARIA.UI.ViewModels
{
    public class ToolbarRowViewModel : ObservableObject
    {
        public string Id { get; set; } = string.Empty;

        public ObservableCollection<ToolbarGroupViewModel> Groups { get; } = new ObservableCollection<ToolbarGroupViewModel>();

        public ToolbarRowViewModel()
        {
        }


        public ToolbarRowViewModel(ToolbarRowModel model, ChartViewModel chartViewModel)
        {
            Id = model.Id;
            Order = model.Order;

            // A row with no groups keeps an empty Groups collection.
            if (model?.Groups == null || model.Groups.Count == 0)
                return;

            // Groups are added in ascending Order, and ToModel writes them back in this collection
            // order.
            foreach (var group in model.Groups.OrderBy(g => g.Order))
            {
                var vm = new ToolbarGroupViewModel(group, chartViewModel);
                Groups.Add(vm);
            }

        }

        public int Order { get; set; }

        public GARVARIA.Domain.Models.Toolbar.ToolbarRowModel ToModel()
            => new()
            {
                Id = Id,
                Order = Order,
                Groups = Groups.Select(g => g.ToModel()).ToList()
            };

    }
}
