using Abp.Application.Services;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Pyc.Application
{
    /// <summary>
    /// Services in this module derive from this so they share the message source set below and
    /// the user manager.
    /// </summary>
    public abstract class PycAppServiceBase : ApplicationService
    {
        public UserManager UserManager { get; set; }

        protected PycAppServiceBase()
        {
            LocalizationSourceName = "Compliance";
        }
    }
}
