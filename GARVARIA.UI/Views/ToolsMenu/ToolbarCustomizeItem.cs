/*
 * Immutable toolbar-customization entry holding an id, title and group id; ToString returns Title,
 * so controls that call ToString show it.
 */
namespace GARVARIA.UI.Views.ToolsMenu
{
    public class ToolbarCustomizeItem
    {
        public ToolbarCustomizeItem(string id, string title, string groupId)
        {
            Id = id;
            Title = title;
            GroupId = groupId;
        }

        public string Id { get; }

        public string Title { get; }

        public string GroupId { get; }

        public override string ToString() => Title;
    }
}
