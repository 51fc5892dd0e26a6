// Stand-in for the Abp.ZeroCore package (not served here): ISettingStore on the Setting entity (SettingManager's store).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Abp.Configuration
{
    public class SettingStore : ISettingStore, ITransientDependency
    {
        private readonly IRepository<Setting, long> _settingRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public SettingStore(IRepository<Setting, long> settingRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _settingRepository = settingRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public virtual async Task<List<SettingInfo>> GetAllListAsync(int? tenantId, long? userId)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var list = (await _settingRepository.GetAllListAsync(s => s.UserId == userId && s.TenantId == tenantId))
                    .Select(ToInfo)
                    .ToList();
                await uow.CompleteAsync();
                return list;
            }
        }

        public virtual List<SettingInfo> GetAllList(int? tenantId, long? userId)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var list = _settingRepository.GetAllList(s => s.UserId == userId && s.TenantId == tenantId)
                    .Select(ToInfo)
                    .ToList();
                uow.Complete();
                return list;
            }
        }

        public virtual async Task<SettingInfo> GetSettingOrNullAsync(int? tenantId, long? userId, string name)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var setting = await _settingRepository.FirstOrDefaultAsync(s => s.UserId == userId && s.TenantId == tenantId && s.Name == name);
                await uow.CompleteAsync();
                return setting == null ? null : ToInfo(setting);
            }
        }

        public virtual SettingInfo GetSettingOrNull(int? tenantId, long? userId, string name)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var setting = _settingRepository.FirstOrDefault(s => s.UserId == userId && s.TenantId == tenantId && s.Name == name);
                uow.Complete();
                return setting == null ? null : ToInfo(setting);
            }
        }

        public virtual async Task CreateAsync(SettingInfo setting)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(setting.TenantId))
            {
                await _settingRepository.InsertAsync(new Setting(setting.TenantId, setting.UserId, setting.Name, setting.Value));
                await _unitOfWorkManager.Current.SaveChangesAsync();
                await uow.CompleteAsync();
            }
        }

        public virtual void Create(SettingInfo setting)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(setting.TenantId))
            {
                _settingRepository.Insert(new Setting(setting.TenantId, setting.UserId, setting.Name, setting.Value));
                _unitOfWorkManager.Current.SaveChanges();
                uow.Complete();
            }
        }

        public virtual async Task UpdateAsync(SettingInfo setting)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(setting.TenantId))
            {
                var entity = await _settingRepository.FirstOrDefaultAsync(s => s.TenantId == setting.TenantId && s.UserId == setting.UserId && s.Name == setting.Name);
                if (entity != null)
                {
                    entity.Value = setting.Value;
                    await _settingRepository.UpdateAsync(entity);
                    await _unitOfWorkManager.Current.SaveChangesAsync();
                }

                await uow.CompleteAsync();
            }
        }

        public virtual void Update(SettingInfo setting)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(setting.TenantId))
            {
                var entity = _settingRepository.FirstOrDefault(s => s.TenantId == setting.TenantId && s.UserId == setting.UserId && s.Name == setting.Name);
                if (entity != null)
                {
                    entity.Value = setting.Value;
                    _settingRepository.Update(entity);
                    _unitOfWorkManager.Current.SaveChanges();
                }

                uow.Complete();
            }
        }

        public virtual async Task DeleteAsync(SettingInfo setting)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(setting.TenantId))
            {
                await _settingRepository.DeleteAsync(s => s.UserId == setting.UserId && s.Name == setting.Name && s.TenantId == setting.TenantId);
                await _unitOfWorkManager.Current.SaveChangesAsync();
                await uow.CompleteAsync();
            }
        }

        public virtual void Delete(SettingInfo setting)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(setting.TenantId))
            {
                _settingRepository.Delete(s => s.UserId == setting.UserId && s.Name == setting.Name && s.TenantId == setting.TenantId);
                _unitOfWorkManager.Current.SaveChanges();
                uow.Complete();
            }
        }

        private static SettingInfo ToInfo(Setting setting)
        {
            return new SettingInfo(setting.TenantId, setting.UserId, setting.Name, setting.Value);
        }
    }
}
