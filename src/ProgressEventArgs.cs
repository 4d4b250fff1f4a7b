/*
 * Event arguments that carry a Progress value in the public State field.
 */
using System;

using WebSupergoo.ABCUpload6;

namespace WebSupergoo.ABCUpload6
{
    public class ProgressEventArgs : EventArgs
    {
        public Progress State;
    }
}
