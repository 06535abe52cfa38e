/*
 * Carries progress for a restore to event handlers: a message, step counters, an optional current
 * item and a percentage complete.
 */
using System;

namespace GARVARIA.UI.Services
{
    public class RestoreProgressEventArgs(
                                  string message,
                                  int currentStep,
                                  int totalSteps,
                                  string currentItem = null,
                                  double? percentComplete = null)
                                  : EventArgs
    {
        public string Message { get; } = message;
        public int CurrentStep { get; } = currentStep;
        public int TotalSteps { get; } = totalSteps;
        public string CurrentItem { get; } = currentItem;
        /// <summary>
        /// Without an explicit percent, step 3 of 12 gives 25; a total of zero or less gives 0
        /// instead of dividing by zero.
        /// </summary>
        public double PercentComplete { get; } = percentComplete ?? (totalSteps > 0 ? (currentStep * 100.0) / totalSteps : 0);
    }
}
