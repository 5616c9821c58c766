using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Shared
{
    /// <summary>
    /// Tracks a home position and per-set component navigation, keyed by setId.
    /// </summary>
    public interface ICanvasPositioner
    {
        bool IsHome { get; }

        void SetCurrentAsHome();

        bool ReturnToHome();

        /// <summary>
        /// setId must be registered here before GetNumNavigations or the Navigate calls use it.
        /// </summary>
        bool RegisterComponentNavigations(string setId, params IContainerNode[] nodes);

        int GetNumNavigations(string setId);

        /// <summary>
        /// Once component has been hopped, update position, assumes IsCurrentSet is true
        /// </summary>
        void NavigateToPrevious(string setId);

        /// <summary>
        /// Once component has been hopped, update position, assumes IsCurrentSet is true
        /// </summary>
        void NavigateToNext(string setId);
    }
}
