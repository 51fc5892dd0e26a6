using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Events.Bus.Handlers;
using Abp.Localization;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Manejador de eventos del cambio de asignación del Oficial de Cuenta en el cliente
    /// </summary>
    public class CustomerOficialCuentaChangedEventHandler
        : IEventHandler<CustomerOficialCuentaChangedEventData>, ITransientDependency
    {
        /// <summary>
        /// Supplied through the constructor; the localization and unit-of-work managers are set
        /// through properties instead.
        /// </summary>
        private readonly WorkflowService _workflowService;
        private readonly IRepository<User, long> _userReposiory;
        private readonly IRepository<SosAlert, long> _sosAlertsRepository;
        private readonly IRepository<SosAlertSystemLog, long> _sosAlertsSystemLogRepository;

        private ILocalizationManager _localizationManager;
        private IUnitOfWorkManager _unitOfWorkManager;

        /// <summary>
        /// Constructor
        /// </summary>
        public CustomerOficialCuentaChangedEventHandler(WorkflowService workflowService, IRepository<User, long> userReposiory, IRepository<SosAlert, long> sosAlertRepository, IRepository<SosAlertSystemLog, long> sosAlertsSystemLogRepository)
        {
            _workflowService = workflowService;
            _userReposiory = userReposiory;
            _sosAlertsRepository = sosAlertRepository;
            _sosAlertsSystemLogRepository = sosAlertsSystemLogRepository;
        }

        /// <summary>
        /// Propiedad manejadora del administrador de localizaciones
        /// </summary>
        public ILocalizationManager LocalizationManager
        {
            get
            {
                if (_localizationManager == null)
                {
                    // The property is set by the container after construction; L() throws here if
                    // it was never injected.
                    throw new AbpException("LocalizationManager must be set before use it.");
                }

                return _localizationManager;
            }
            set
            {
                _localizationManager = value;
            }
        }

        /// <summary>
        /// Propiedad manejadora de unidades de trabajos que posee el administrador general
        /// </summary>
        public IUnitOfWorkManager UnitOfWorkManager
        {
            get
            {
                if (_unitOfWorkManager == null)
                {
                    // Same rule as LocalizationManager: CurrentUnitOfWork and GetUser depend on
                    // this being injected.
                    throw new AbpException("UnitOfWorkManager must be set before use it.");
                }

                return _unitOfWorkManager;
            }

            set
            {
                _unitOfWorkManager = value;
            }
        }

        /// <summary>
        /// Posibilidad de obtener unidad de trabajo actual
        /// </summary>
        private IActiveUnitOfWork CurrentUnitOfWork => UnitOfWorkManager.Current;

        /// <summary>
        /// Método privado que retorna la instancia de un valor de localizador
        /// </summary>
        private string L(string name) => LocalizationManager.GetString("Sos", name);

        /// <summary>
        /// Método privado que retorna la instancia del valor localizado con determinados argumentos
        /// </summary>
        private string L(string name, params object[] args) => string.Format(L(name), args);

        /// <summary>
        /// Método privado que obtiene un usuario
        /// </summary>
        private User GetUser(int? tenantId, long userId)
        {
            // Soft-deleted users are included so that an officer removed from the system still
            // supplies a name for the log.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // AsNoTracking keeps these read-only users out of the change tracker, so the
                // SaveChanges at the end never writes them.
                return _userReposiory.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && x.Id == userId).FirstOrDefault();
            }
        }

        /// <summary>
        /// Controlador de evento del cambio de oficial de cuenta del cliente
        /// </summary>
        [UnitOfWork]
        public void HandleEvent(CustomerOficialCuentaChangedEventData eventData)
        {
            if (eventData == null)
            {
                throw new System.ArgumentNullException(nameof(eventData));
            }

            // Every query and log row below is scoped to this tenant, and TenantId.Value is read
            // without a further check.
            ThrowHelper.EnsureTenantId(eventData.TenantId);

            // Buscaremos todas las alertas pendientes de tratamiento
            foreach (SosAlert alert in _sosAlertsRepository.GetAll().Where(x => x.TenantId == eventData.TenantId
                                                                                && x.PersonId == eventData.PersonId
                                                                                && x.TreatedOnUtc == null).ToList())
            {
                // A positive id reassigns the alerts; null, zero or a negative id takes the else
                // branch and clears the officer on every untreated alert.
                if (eventData.NewOficialCuentaId > 0)
                {
                    // Alerts already held by the new officer are skipped, so a repeated event
                    // writes no duplicate log and reassigns no workflow job.
                    if (alert.OficialCuentaUserId != eventData.NewOficialCuentaId)
                    {
                        // Primero obtendremos oficial de cuenta anterior
                        User oldOficialCuenta = (alert.OficialCuentaUserId > 0) ? GetUser(eventData.TenantId, alert.OficialCuentaUserId.Value) : null;

                        // Luego obtendremos oficial de cuenta nuevo asignado
                        User newOficialCuenta = GetUser(eventData.TenantId, eventData.NewOficialCuentaId.Value);

                        // The old officer is read before this assignment, because the log text
                        // needs the previous name and the field is overwritten here.
                        alert.OficialCuentaUserId = eventData.NewOficialCuentaId;

                        _sosAlertsRepository.Update(alert);

                        // The log says "Changed" with both names when a previous officer was
                        // found, otherwise "Added" with only the new name; a new officer not found
                        // in the tenant yields null name parts.
                        _sosAlertsSystemLogRepository.Insert(new SosAlertSystemLog()
                        {
                            TenantId = eventData.TenantId,
                            AlertId = alert.Id,
                            LogKind = "Informative",
                            LogData = oldOficialCuenta != null ? L("SosAlert.SystemLog.OficialCuenta.Changed",
                                                            oldOficialCuenta?.Name, oldOficialCuenta?.Surname,
                                                            newOficialCuenta?.Name, newOficialCuenta?.Surname)
                                                      : L("SosAlert.SystemLog.OficialCuenta.Added", newOficialCuenta?.Name, newOficialCuenta?.Surname)
                        });

                        // Si había un flujo de trabajo iniciado y el nuevo de cuenta existe
                        if (alert.WorkflowInstanceId.IsPresent() && alert.OficialCuentaUserId > 0)
                        {
                            // Runs after the assignment, so the workflow's first job goes to the
                            // new officer's id.
                            _workflowService.TryAssignFirstJobToUser(eventData.TenantId, alert.OficialCuentaUserId.Value, alert.WorkflowInstanceId);
                        }
                    }
                }
                else
                {
                    // This branch always writes a "Removed" log, even when the alert had no
                    // officer, and leaves any workflow job untouched.
                    alert.OficialCuentaUserId = null;

                    _sosAlertsRepository.Update(alert);

                    _sosAlertsSystemLogRepository.Insert(new SosAlertSystemLog()
                    {
                        TenantId = eventData.TenantId,
                        AlertId = alert.Id,
                        LogKind = "Informative",
                        LogData = L("SosAlert.SystemLog.OficialCuenta.Removed.FromCustomer"),
                    });
                }
            }

            // Guardaremos cambios
            CurrentUnitOfWork.SaveChanges();
        }
    }
}
