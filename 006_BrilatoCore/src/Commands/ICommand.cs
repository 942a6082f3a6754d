using System.Drawing;

namespace Brilato.Core.Commands
{
    // The commands' own namespace, not TubeContracts.Pattern which they also import: there the name
    // would clash with WPF's ICommand in every view model that imports both.

    /// <summary>
    /// A drawing step that an undo/redo list can replay on a drawing surface (a Graphics): the
    /// preliminary pass runs before the main pass.
    /// </summary>
    public interface ICommand
    {
        void Execute(object o);

        void PreliminaryExecute(object o);
    }

    /// <summary>
    /// A command whose drawing can be shifted, so it keeps its place when the image moves.
    /// </summary>
    public interface IMoveableObjectCommand : ICommand
    {
        void Move(Point p);
    }
}
