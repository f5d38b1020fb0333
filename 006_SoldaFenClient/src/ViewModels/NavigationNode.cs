/*
 * A tree node for navigation that may point to an application or be marked as an overview, with a
 * renamable display name and a child list.
 */
using System.Collections.ObjectModel;
using SoldaFen.Contracts;
namespace SoldaFen.Client.ViewModels;
public sealed class NavigationNode : ObservableObject
{
    private string _name;
    public NavigationNode(string name, ApplicationResponse? application = null, bool isOverview = false) { _name = name; SourceName = name; Application = application; IsOverview = isOverview; Children = []; }
    /// <summary>
    /// Keeps the constructor name even after Name is changed.
    /// </summary>
    public string SourceName { get; }
    public string Name { get => _name; set => Set(ref _name, value); }
    public ApplicationResponse? Application { get; }
    public bool IsOverview { get; }
    public ObservableCollection<NavigationNode> Children { get; }
}
