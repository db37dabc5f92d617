/*
 * Supplies validation targets through a delegate whose default returns a new empty list on every
 * call.
 */
using System;
using System.Collections.Generic;

namespace LEGO.App.Launcher.Rule.Model
{
    public class ValidationInfo
    {
        public Func<List<ValidationItem>> GetTarget = () => { return new List<ValidationItem>(); };
    }
}
