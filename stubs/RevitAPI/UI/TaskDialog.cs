// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Dialogs are written to the console; the host answers them through StandInAnswers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Close = 32
    }

    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Yes = 6,
        No = 7,
        Close = 8
    }

    public class TaskDialog
    {
        /// <summary>
        /// Stand-in only: answers for the dialogs that offer a choice, in the order they are shown.
        /// A dialog with one button takes no answer. With none queued the safe one is taken: Cancel, else No.
        /// </summary>
        public static Queue<TaskDialogResult> StandInAnswers { get; } = new Queue<TaskDialogResult>();

        /// <summary>Stand-in only: every dialog shown, as "title: text".</summary>
        public static List<string> StandInShown { get; } = new List<string>();

        // Without common buttons Revit shows a Close button.
        public static TaskDialogResult Show(string title, string mainInstruction) =>
            Show(title, mainInstruction, TaskDialogCommonButtons.Close);

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            Console.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
            StandInShown.Add($"{title}: {mainInstruction}");

            var offered = new List<TaskDialogResult>();
            if (buttons.HasFlag(TaskDialogCommonButtons.Ok)) offered.Add(TaskDialogResult.Ok);
            if (buttons.HasFlag(TaskDialogCommonButtons.Yes)) offered.Add(TaskDialogResult.Yes);
            if (buttons.HasFlag(TaskDialogCommonButtons.No)) offered.Add(TaskDialogResult.No);
            if (buttons.HasFlag(TaskDialogCommonButtons.Cancel)) offered.Add(TaskDialogResult.Cancel);
            if (buttons.HasFlag(TaskDialogCommonButtons.Close) || offered.Count == 0) offered.Add(TaskDialogResult.Close);

            if (offered.Count == 1)
                return offered[0];
            if (StandInAnswers.Count > 0)
            {
                TaskDialogResult answer = StandInAnswers.Dequeue();
                if (!offered.Contains(answer))
                    throw new InvalidOperationException($"Stand-in: the answer {answer} is not offered by dialog \"{title}\".");
                return answer;
            }
            if (offered.Contains(TaskDialogResult.Cancel)) return TaskDialogResult.Cancel;
            if (offered.Contains(TaskDialogResult.No)) return TaskDialogResult.No;
            return offered.Contains(TaskDialogResult.Close) ? TaskDialogResult.Close : offered[0];
        }
    }
}
