/*
 * Declares canvas navigation: a home view that can be stored and restored, plus sets of container
 * nodes registered under a string id and stepped through.
 */
using DefinitionLibrary.Hierarchy;

namespace DefinitionLibrary.Document
{
    public interface ICanvasPositioner
    {
        bool IsHome { get; }

        void SetCurrentAsHome();

        bool ReturnToHome();

        bool RegisterComponentNavigations(string setId, params IContainerNode[] nodes);
        int GetNumNavigations(string setId);
        void NavigateToPrevious(string setId);

        void NavigateToNext(string setId);
    }
}
