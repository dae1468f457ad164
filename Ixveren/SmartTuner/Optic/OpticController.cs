/*
 * Builds an optic object for a module form through a single lazily created instance: SFP and XFP
 * get their own classes, and any other form throws NotImplementedException.
 */
using System;
using System.Reflection;

using Ixveren.Common;

namespace Ixveren.SmartTuner.Optic {
    public class OpticController {
        public static OpticController Instance { get { return instance.Value; } }

        private OpticController() { }

        public IOptic CreateOptic(OpticForm form) {
            IOptic optic = null;
            switch (form) {
                case OpticForm.SFP:
                    optic = new SFP();
                    break;

                case OpticForm.XFP:
                    optic = new XFP();
                    break;

                default:
                    throw new NotImplementedException();
            }
            return optic;
        }

        #region Constants
        protected readonly static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Lazily evaluated singleton
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the instance once, on first use of Instance,
        /// even when threads race.
        /// </summary>
        private readonly static Lazy<OpticController> instance = new Lazy<OpticController>(() => new OpticController());
        #endregion
    }
}
