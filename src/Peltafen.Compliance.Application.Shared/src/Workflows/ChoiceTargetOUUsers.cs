/*
 * Groups one choice target with an organization unit, that unit's users as UserDto records, and a
 * lighter list of user ids and names.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Workflows
{
    public class ChoiceTargetOUUsers
    {
        private List<UserIdInfo> _users;

        public string TargetId { get; set; }
        public long OrganizationUnitId { get; set; }
        public string OrganizationUnitName { get; set; }

        /// <summary>
        /// The active users of the unit.
        /// </summary>
        public Users.Dto.UserDto[] OUUsers { get; set; }

        public List<UserIdInfo> Users
        {
            get
            {
                // Users is created empty on first read and never returns null, while OUUsers has
                // no such default.
                if (_users == null)
                    _users = new List<UserIdInfo>();
                return _users;
            }
            set => _users = value;
        }
    }
}
