using System.Collections.Generic;
using System.Linq;
using LanShareAssistant.Domain;

namespace LanShareAssistant.UI.Wizard
{
    /// <summary>
    /// Step position, validation results and per-account access for the wizard. Access is keyed by
    /// SID.
    /// </summary>
    public sealed class ShareWizardViewModel
    {
        private readonly Dictionary<string, AccessLevel> access =
            new Dictionary<string, AccessLevel>();

        public ShareWizardViewModel()
        {
            Accounts = new List<WizardAccountRow>();
            CurrentStep = WizardStep.Target;
            NetworkProfile = NetworkProfileKind.Unknown;
        }

        public WizardStep CurrentStep { get; set; }
        public WizardValidation TargetValidation { get; set; }
        public WizardValidation ShareValidation { get; set; }
        public NetworkProfileKind NetworkProfile { get; set; }
        public IList<WizardAccountRow> Accounts { get; private set; }

        /// <summary>
        /// The target and share-info steps need a stored successful result, and null counts as not
        /// validated. The account and permission steps need at least one account with access. The
        /// network step needs a private profile. The review step always passes.
        /// </summary>
        public bool CanGoNext
        {
            get
            {
                if (CurrentStep == WizardStep.Target)
                {
                    return TargetValidation != null && TargetValidation.IsValid;
                }
                if (CurrentStep == WizardStep.ShareInfo)
                {
                    return ShareValidation != null && ShareValidation.IsValid;
                }
                if (CurrentStep == WizardStep.Accounts ||
                    CurrentStep == WizardStep.Permissions)
                {
                    return access.Values.Any(delegate(AccessLevel value)
                    {
                        return value != AccessLevel.None;
                    });
                }
                return CurrentStep != WizardStep.Network || NetworkProfile == NetworkProfileKind.Private;
            }
        }

        /// <summary>
        /// Rechecks every step's rule regardless of the current step.
        /// </summary>
        public bool CanCreate
        {
            get
            {
                return NetworkProfile == NetworkProfileKind.Private &&
                    TargetValidation != null && TargetValidation.IsValid &&
                    ShareValidation != null && ShareValidation.IsValid &&
                    access.Values.Any(delegate(AccessLevel value)
                    {
                        return value != AccessLevel.None;
                    });
            }
        }

        public void SetAccess(string sid, AccessLevel level)
        {
            access[sid] = level;
        }

        public void ResetAccounts()
        {
            Accounts.Clear();
            access.Clear();
        }

        /// <summary>
        /// A SID that was never set counts as no access.
        /// </summary>
        public AccessLevel GetAccess(string sid)
        {
            AccessLevel value;
            return access.TryGetValue(sid, out value) ? value : AccessLevel.None;
        }

        public string BuildReviewText()
        {
            return string.Join("\r\n", Accounts.Select(delegate(WizardAccountRow row)
            {
                return row.UserName + "：" + AccessText(GetAccess(row.Sid));
            }).ToArray());
        }

        /// <summary>
        /// These strings must match the ones the form parses back from the permission grid.
        /// </summary>
        private static string AccessText(AccessLevel level)
        {
            if (level == AccessLevel.ReadOnly)
            {
                return "只读";
            }
            return level == AccessLevel.ReadWrite ? "读写" : "禁止访问";
        }
    }
}
