/*
 * Describes five tables of the Commons schema (Descriptive, Empresa, Pais, Provincia and Sucursal)
 * as Repository definitions for the query layer. Each definition gives its table, alias and
 * category text, plus columns with types, lengths, keys and validation. Both public methods check
 * the tenant id and then call Initialize, which builds the list once per provider instance and
 * keeps it in an immutable list; the tenant id does not change what gets built. GetRepositoryAsync
 * finds one definition by exact name, and GetRepositoriesAsync returns all of them ordered by
 * display name. Both hand back completed tasks without touching the database.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Peltafen.Compliance.Data;
using Abp.Domain.Uow;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// Este proveedor expone los repositorios de consulta de las entidades comunes.
    /// </summary>
    [UnitOfWork]
    public class CommonsRepositoryProvider : RepositoryProvider, Abp.Dependency.ITransientDependency
    {
        /// <summary>
        /// Null until the first call to Initialize, then holds the five definitions for the life of
        /// this instance; nothing resets it.
        /// </summary>
        private IReadOnlyList<Repository> _repositories;

        /// <summary>
        /// Sets the localization source that L reads, which must be in place before any label or
        /// caption is built.
        /// </summary>
        public CommonsRepositoryProvider()
        {
            this._repositories = null;
            this.LocalizationSourceName = "Commons";
        }

        public override string Caption
        {
            get
            {
                // The key is built from nameof, so renaming the class changes the key looked up,
                // "Provider.CommonsRepositoryProvider"; the caption is fetched again on every
                // read.
                return this.L("Provider." + nameof(CommonsRepositoryProvider));
            }
        }

        /// <summary>
        /// Obtiene un repositorio a partir del nombre dado del repositorio.
        /// </summary>
        /// <param name="tenantId">Identificador del inquilino</param>
        /// <param name="name">El nombre del repositorio</param>
        /// <returns>La definición del repositorio</returns>
        public override Task<Repository> GetRepositoryAsync(int? tenantId, string name)
        {
            // The tenant check runs before tenantId.Value is read; reading Value on a null id
            // would throw InvalidOperationException.
            ThrowHelper.EnsureTenantId(tenantId);
            this.Initialize(tenantId.Value);

            // Name is compared with ==, an ordinal, case-sensitive match. For example,
            // "commons.pais" finds nothing, and the task result is then null rather than an
            // exception.
            return Task.FromResult(this._repositories.FirstOrDefault(x => x.Name == name));
        }

        /// <summary>
        /// Obtiene la lista de repositorios disponibles para un inquilino.
        /// </summary>
        /// <param name="tenantId">Identificador del inquilino</param>
        /// <returns>Lista de repositorios disponibles para el inquilino</returns>
        public override Task<IEnumerable<Repository>> GetRepositoriesAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            this.Initialize(tenantId.Value);

            // Sorted by the localized DisplayName with the default string comparer, so the order
            // can vary with the labels. The cached list itself keeps the build order.
            return Task.FromResult(this._repositories.OrderBy(x => x.DisplayName).AsEnumerable());
        }

        /// <summary>
        /// Inicializa un repositorio para un inquilino.
        /// </summary>
        /// <param name="tenantId">Identificador del inquilino</param>
        private void Initialize(int tenantId)
        {
            // Builds only while the cache is empty, and tenantId is not read, so every tenant gets
            // the same definitions. Labels are fetched from L once here and kept in the cached
            // objects.
            if (this._repositories == null)
            {
                // The array order fixes the order of the stored list, which GetRepositoryAsync
                // scans from first to last.
                this._repositories = ImmutableList.CreateRange(new[] { this.Init_DescriptiveRepository(), this.Init_EmpresaRepository(), this.Init_PaisRepository(), this.Init_ProvinciaRepository(), this.Init_SucursalRepository() });
            }
        }

        private Repository Init_DescriptiveRepository()
        {
            // TenantId must be a positive int: from 1 up to int.MaxValue. The same pair is
            // declared in Init_EmpresaRepository and Init_SucursalRepository.
            const int verMin = 1;
            const int verMax = int.MaxValue;

            // PartitionKey (KeyPosition 1) and Description (KeyPosition 2) form the key in that
            // order, and Description allows 128 * 24 = 3072 characters. PartitionKey and RiskLevel
            // are flagged HasOptions. RiskLevel must lie from 0 to 5 and carries the RiskLevel
            // information kind.
            return new Repository
            {
                Name = "Commons.Descriptive",
                DisplayName = this.L("Repos.Descriptive"),
                Categories = "Commons Commons.Descriptive",
                Schema = "Commons",
                TableOrViewName = "Descriptive",
                Alias = "CommonsDescriptive",
                Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn
                    {
                        // Internal columns use their column name as Name without localization.
                        // Visible columns take a localized label as Name, while ColumnName always
                        // stays the physical column.
                        Name = "Id", ColumnName = "Id", DataType = DataType.BIGINT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Repos.Descriptive.Col.PartitionKey"), ColumnName = "PartitionKey", DataType = DataType.NVARCHAR,
                        CharacterLength = 128,
                        KeyPosition = 1,
                        HasOptions = true,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Repos.Descriptive.Col.Description"), ColumnName = "Description", DataType = DataType.NVARCHAR,
                        CharacterLength = 128 * 24,
                        KeyPosition = 2,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,

                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Repos.Descriptive.Col.RiskLevel"), ColumnName = "RiskLevel", DataType = DataType.INT,
                        HasOptions = true,
                        InformationKind = "RiskLevel",
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                            MinValue = 0,
                            MaxValue = 5,
                        }
                    },

                    new RepositoryColumn
                    {
                        Name = "TenantId", ColumnName = "TenantId", DataType = DataType.INT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                            MinValue = verMin,
                            MaxValue = verMax,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = "IsDeleted", ColumnName = "IsDeleted", DataType = DataType.BIT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                },
            };
        }


        /// <summary>
        /// Defines Commons.Empresa. Name is mandatory with up to 256 characters, while Code (20)
        /// and Identification (100) are the only nullable columns and set no validation property.
        /// </summary>
        private Repository Init_EmpresaRepository()
        {
            const int verMin = 1;
            const int verMax = int.MaxValue;

            // No column here sets KeyPosition, unlike Descriptive, and the category text follows
            // the same "Commons Commons.<table>" pattern.
            return new Repository
            {
                Name = "Commons.Empresa",
                DisplayName = this.L("Repos.Empresa"),
                Categories = "Commons Commons.Empresa",
                Schema = "Commons",
                TableOrViewName = "Empresa",
                Alias = "CommonsEmpresa",
                Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn
                    {
                        // Id has an empty validation block, so it sets neither Mandatory nor a
                        // range, as in Descriptive and Sucursal.
                        Name = "Id", ColumnName = "Id", DataType = DataType.BIGINT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = "TenantId", ColumnName = "TenantId", DataType = DataType.INT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                            MinValue = verMin,
                            MaxValue = verMax,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Repos.Empresa.Col.Name"), ColumnName = "Name", DataType = DataType.NVARCHAR,
                        CharacterLength = 256,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Repos.Empresa.Col.Code"), ColumnName = "Code", DataType = DataType.NVARCHAR,
                        CharacterLength = 20,
                        IsNullable = true,  // <-- nullable
                        Validation = new ValidationProperties
                        {
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Repos.Empresa.Col.Identification"), ColumnName = "Identification", DataType = DataType.NVARCHAR,
                        CharacterLength = 100,
                        IsNullable = true,  // <-- nullable
                        Validation = new ValidationProperties
                        {
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = "IsDeleted", ColumnName = "IsDeleted", DataType = DataType.BIT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                },
            };
        }

        /// <summary>
        /// Defines Commons.Pais with an empty Categories string. None of its internal columns (Id,
        /// TenantId, IsDeleted) sets Validation, so TenantId has no 1 to int.MaxValue range here.
        /// </summary>
        private Repository Init_PaisRepository()
        {
            // Swift is a mandatory two-character code. RiskLevel is mandatory but has no MinValue
            // or MaxValue, unlike the 0 to 5 range in Descriptive. ParaisoFiscal and
            // PaisNoColaborativoGAFI are BIT columns with no validation.
            return new Repository
            {
                Name = "Commons.Pais",
                DisplayName = this.L("Repos.Pais"),
                Categories = "",
                Schema = "Commons",
                TableOrViewName = "Pais",
                Alias = "CommonsPais",
                Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn
                    {
                        // Visible labels here use the Pais.Lbl keys rather than the Repos.*.Col
                        // pattern of Descriptive, Empresa and Sucursal.
                        Name = "Id", ColumnName = "Id", DataType = DataType.BIGINT,
                        IsInternal = true,
                    },
                    new RepositoryColumn
                    {
                        Name = "TenantId", ColumnName = "TenantId", DataType = DataType.INT,
                        IsInternal = true,
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Pais.Lbl.Name"), ColumnName = "Name", DataType = DataType.NVARCHAR,
                        CharacterLength = 128,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Pais.Lbl.Swift"), ColumnName = "Swift", DataType = DataType.NVARCHAR,
                        CharacterLength = 2,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Pais.Lbl.RiskLevel"), ColumnName = "RiskLevel", DataType = DataType.INT,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Pais.Lbl.ParaisoFiscal"), ColumnName = "ParaisoFiscal", DataType = DataType.BIT
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Pais.Lbl.PaisNoColaborativoGAFI"), ColumnName = "PaisNoColaborativoGAFI", DataType = DataType.BIT
                    },
                    new RepositoryColumn
                    {
                        Name = "IsDeleted", ColumnName = "IsDeleted", DataType = DataType.BIT,
                        IsInternal = true,
                    },
                },
            };
        }

        /// <summary>
        /// Defines Commons.Provincia in the same shape as Pais: empty Categories, internal columns
        /// without validation, a mandatory Name of up to 128 characters and a mandatory RiskLevel
        /// with no range.
        /// </summary>
        private Repository Init_ProvinciaRepository()
        {
            return new Repository
            {
                Name = "Commons.Provincia",
                DisplayName = this.L("Repos.Provincia"),
                Categories = "",
                Schema = "Commons",
                TableOrViewName = "Provincia",
                Alias = "CommonsProvincia",
                Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn
                    {
                        // PaisId is an internal BIGINT column, the same type as the Id declared
                        // for Pais.
                        Name = "Id", ColumnName = "Id", DataType = DataType.BIGINT,
                        IsInternal = true,
                    },
                    new RepositoryColumn
                    {
                        Name = "TenantId", ColumnName = "TenantId", DataType = DataType.INT,
                        IsInternal = true,
                    },
                    new RepositoryColumn
                    {
                        Name = "PaisId", ColumnName = "PaisId", DataType = DataType.BIGINT,
                        IsInternal = true,
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Provincia.Lbl.Name"), ColumnName = "Name", DataType = DataType.NVARCHAR,
                        CharacterLength = 128,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Provincia.Lbl.RiskLevel"), ColumnName = "RiskLevel", DataType = DataType.INT,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = "IsDeleted", ColumnName = "IsDeleted", DataType = DataType.BIT,
                        IsInternal = true,
                    },
                },
            };
        }

        /// <summary>
        /// Defines Commons.Sucursal. TenantId uses the 1 to int.MaxValue range, EmpresaId is a
        /// mandatory internal column, and Name is the only visible column, mandatory with up to 256
        /// characters.
        /// </summary>
        private Repository Init_SucursalRepository()
        {
            const int verMin = 1;
            const int verMax = int.MaxValue;

            // Categories lists Commons and Commons.Sucursal separated by a space, the same pattern
            // as Descriptive and Empresa, while Pais and Provincia leave it empty.
            return new Repository
            {
                Name = "Commons.Sucursal",
                DisplayName = this.L("Repos.Sucursal"),
                Categories = "Commons Commons.Sucursal",
                Schema = "Commons",
                TableOrViewName = "Sucursal",
                Alias = "CommonsSucursal",
                Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn
                    {
                        // IsDeleted is internal and mandatory here, as in Descriptive and Empresa,
                        // whereas Pais and Provincia declare it without any validation.
                        Name = "Id", ColumnName = "Id", DataType = DataType.BIGINT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = "TenantId", ColumnName = "TenantId", DataType = DataType.INT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                            MinValue = verMin,
                            MaxValue = verMax,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = "EmpresaId", ColumnName = "EmpresaId", DataType = DataType.INT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = this.L("Repos.Sucursal.Col.Name"), ColumnName = "Name", DataType = DataType.NVARCHAR,
                        CharacterLength = 256,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                    new RepositoryColumn
                    {
                        Name = "IsDeleted", ColumnName = "IsDeleted", DataType = DataType.BIT,
                        IsInternal = true,
                        Validation = new ValidationProperties
                        {
                            Mandatory = true,
                        }
                    },
                },
            };
        }
    }
}
