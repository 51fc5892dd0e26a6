// Stand-in for the Abp.ZeroCore package (not served here): an organization unit: a node of the tenant's tree, placed by its dotted Code.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Organizations
{
    public class OrganizationUnit : FullAuditedEntity<long>, IMayHaveTenant
    {
        /// <summary>Digits of one level of the code: "00001.00002" is the 2nd child of the 1st root.</summary>
        public const int CodeUnitLength = 5;

        public virtual int? TenantId { get; set; }

        [ForeignKey(nameof(ParentId))]
        public virtual OrganizationUnit Parent { get; set; }

        public virtual long? ParentId { get; set; }

        public virtual string Code { get; set; }

        public virtual string DisplayName { get; set; }

        /// <summary>The level of the unit in its tree, 1 for a root (the number of segments of Code); computed by the database from Code.</summary>
        public virtual int Depth { get; protected set; }

        [InverseProperty(nameof(Parent))]
        public virtual ICollection<OrganizationUnit> Children { get; set; }

        public OrganizationUnit()
        {
        }

        public OrganizationUnit(int? tenantId, string displayName, long? parentId = null)
        {
            TenantId = tenantId;
            DisplayName = displayName;
            ParentId = parentId;
        }

        /// <summary>CreateCode(1, 2) gives "00001.00002".</summary>
        public static string CreateCode(params int[] numbers)
        {
            if (numbers == null || numbers.Length == 0)
            {
                return null;
            }

            return string.Join(".", numbers.Select(n => n.ToString(new string('0', CodeUnitLength))));
        }

        public static string AppendCode(string parentCode, string childCode)
        {
            if (string.IsNullOrEmpty(parentCode))
            {
                return childCode;
            }

            return parentCode + "." + childCode;
        }

        /// <summary>The code of the unit after its parent's code: ("00001.00002.00003", "00001") gives "00002.00003".</summary>
        public static string GetRelativeCode(string code, string parentCode)
        {
            if (string.IsNullOrEmpty(parentCode))
            {
                return code;
            }

            return code.Length == parentCode.Length ? null : code.Substring(parentCode.Length + 1);
        }

        /// <summary>The code that follows the given one on the same level: "00001.00002" gives "00001.00003".</summary>
        public static string CalculateNextCode(string code)
        {
            var parentCode = GetParentCode(code);
            var lastUnit = code.Split('.').Last();
            return AppendCode(parentCode, CreateCode(int.Parse(lastUnit) + 1));
        }

        public static string GetParentCode(string code)
        {
            var units = code.Split('.');
            return units.Length == 1 ? null : string.Join(".", units.Take(units.Length - 1));
        }
    }
}
