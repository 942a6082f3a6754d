/*
 * Keeps the zone editor's drawing history as two lists of commands plus one stroke still being
 * drawn. New commands go onto the undo list and clear the redo list. Undo and Redo move the last
 * entry from one list to the other, and each of these changes raises UpdateAfterCommandAction with
 * the new CanUndo and CanRedo values. Rendering replays the undo list in order onto a Graphics,
 * either in a preliminary pass before label extraction or in a normal pass that also draws the
 * unfinished stroke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ImageUI;
using TubeContracts.Enums;
using TubeContracts.Pattern;

namespace Brilato.Core.Commands
{
    public class ZoneEditorUndoRedo
    {
        /// <summary>
        /// Holds commands in the order they were applied, so the last entry is the next to undo.
        /// Only this list and the unfinished stroke are rendered, so undone commands stay
        /// invisible.
        /// </summary>
        private List<ICommand> undoCommands = new List<ICommand>();
        private List<ICommand> redoCommands = new List<ICommand>();

        /// <summary>
        /// The command is unfinished when user will continuously draw a line.
        /// Last drawn step will be added.
        /// </summary>
        private DrawPixelBasedCommand unfinishedCommand = null;

        public bool CanUndo => undoCommands.Count > 0;

        public bool CanRedo => redoCommands.Count > 0;

        /// <summary>
        /// Collects the line of each contour command still in the undo list, in drawing order;
        /// undone contours are left out.
        /// </summary>
        public List<LineStruct> EdgeStrokes
        {
            get
            {
                var result = new List<LineStruct>();
                foreach (var command in undoCommands)
                {
                    if (command is DrawContourCommand drCmd)
                    {
                        result.Add(drCmd.Line.Line);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Every command runs its preliminary step first, and then the contour commands run
        /// Execute. The static flag is shared by all contour commands and stays true until Do sets
        /// it back to false.
        /// </summary>
        public void DoBeforeLabelExtraction(Graphics g)
        {
            DrawContourCommand.ExecutesBeforeLabelExtraction = true;
            foreach (var command in undoCommands)
            {
                command.PreliminaryExecute(g);
            }
            foreach (var command in undoCommands)
            {
                if (command is DrawContourCommand dcCmd)
                {
                    dcCmd.Execute(g);
                }
            }
        }

        /// <summary>
        /// Replays the whole history and then the unfinished stroke last, so the stroke in progress
        /// appears on top without being part of the history.
        /// </summary>
        public void Do(Graphics g)
        {
            DrawContourCommand.ExecutesBeforeLabelExtraction = false;
            foreach (var command in undoCommands)
            {
                command.Execute(g);
            }
            if (unfinishedCommand != null)
            {
                unfinishedCommand.Execute(g);
            }
        }

        public void Shift(Point p)
        {
            // Both lists are shifted so that commands brought back by Redo line up with those
            // already drawn. The unfinished stroke is not shifted.
            ShiftCommandList(redoCommands, p);
            ShiftCommandList(undoCommands, p);
        }

        private void ShiftCommandList(List<ICommand> commands, Point p)
        {
            foreach (var command in commands)
            {
                // Commands that cannot move are left where they are.
                if (command is IMoveableObjectCommand obj)
                {
                    obj.Move(p);
                }
            }
        }

        #region Events

        /// <summary>
        /// Starts as an empty handler, so it can be raised without a null check. Its arguments are
        /// CanUndo and then CanRedo.
        /// </summary>
        public event Action<bool, bool> UpdateAfterCommandAction = (a, b) => { };

        #endregion

        #region Actions

        public void AddCommand(ICommand command)
        {
            undoCommands.Add(command);
            // Any new action discards the redo history, so Redo can only replay commands undone
            // since the last new action.
            redoCommands.Clear();

            UpdateAfterCommandAction(CanUndo, CanRedo);
        }

        public void Undo()
        {
            UndoRedo(redoCommands, undoCommands);
        }

        public void Redo()
        {
            UndoRedo(undoCommands, redoCommands);
        }

        /// <summary>
        /// Moves the last command of removeCommands onto the end of addCommands. For example, with
        /// undo [A, B] and redo empty, Undo leaves undo [A] and redo [B], and Redo then restores
        /// undo [A, B]. An empty source list returns without raising the event.
        /// </summary>
        private void UndoRedo(List<ICommand> addCommands, List<ICommand> removeCommands)
        {
            int removeIndex = removeCommands.Count - 1;
            if (removeIndex < 0) return;

            addCommands.Add(removeCommands[removeIndex]);
            removeCommands.RemoveAt(removeIndex);

            UpdateAfterCommandAction(CanUndo, CanRedo);
        }

        /// <summary>
        /// If the mouse is continuously moved, at defined intervals the drawing lines are added to command.
        /// The command items are removed to let the user know that the draw operation is not finished.
        /// If the user no longer moves the mouse, or released it, the command will be added.
        /// </summary>
        public void AddLineInfoForCombinedCommand(DrawingLineInfo lineInfo, bool isFromEraser, ZoneType zoneType)
        {
            // The first segment decides the command type: an eraser, or a pen for the given zone.
            // Later segments are appended to the same command, so isFromEraser and zoneType are
            // ignored until FinishCommand clears the field.
            if (unfinishedCommand == null)
            {
                if (isFromEraser)
                    unfinishedCommand = new DrawEraserCommand(new List<DrawingLineInfo> { lineInfo });
                else
                    unfinishedCommand = new DrawPenCommand(new List<DrawingLineInfo> { lineInfo }, zoneType);
            }
            else
            {
                unfinishedCommand.AddLine(lineInfo);
            }

        }

        public void FinishCommand()
        {
            // Empty commands never reach the history. The field is cleared in every case, so the
            // next segment starts a new stroke.
            if (unfinishedCommand != null && !unfinishedCommand.IsEmpty)
            {
                AddCommand(unfinishedCommand);
            }
            unfinishedCommand = null;
        }

        /// <summary>
        /// Clear the destination path before drawing.
        /// </summary>
        public void Clear()
        {
            undoCommands.Clear();
            redoCommands.Clear();
            unfinishedCommand = null;

            UpdateAfterCommandAction(CanUndo, CanRedo);
        }

        #endregion
    }
}
