using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// Tells whether a user can be assigned as a participant of process instances: a user of the
    /// current tenant that some process destination was sent to.
    /// </summary>
    public class ProcessParticipantPermission : ITransientDependency
    {
        private readonly IRepository<User, long> _userRepository;
        private readonly IRepository<ProcessInstanceDestinationUser, long> _destinationUserRepository;

        public ProcessParticipantPermission(IRepository<User, long> userRepository, IRepository<ProcessInstanceDestinationUser, long> destinationUserRepository)
        {
            _userRepository = userRepository;
            _destinationUserRepository = destinationUserRepository;
        }

        public async Task<bool> IsAssignableParticipant(string userName)
        {
            var userIds = _userRepository.GetAll().Where(x => x.UserName == userName && x.IsActive).Select(x => x.Id);
            return await _destinationUserRepository.GetAll().AnyAsync(x => userIds.Contains(x.DestinationUserId));
        }
    }
}
