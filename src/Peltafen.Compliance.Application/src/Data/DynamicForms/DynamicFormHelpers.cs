/*
 * Turns a tenant's dynamic form configuration, a tree of tabs, groups and controls, into column
 * definitions for repositories, query segments and data sets, and also builds read-only views of
 * stored form data and merges model values back into that data. Each public method either takes a
 * configuration DTO or loads one through the store service by tenant and entity name.
 * FlatControlsImpl then flattens the tree into a list in tab, group and control order, and the
 * caller switches on each control's type. The column builders handle five control types:
 * single-line text, multi-line text, number, date, yes/no and single select. A number becomes
 * Decimal when DecimalDigits is above zero and Integer otherwise. A single select also gets
 * companion columns named with a ".RiskLevel" suffix, and FindControl and GetOptions strip that
 * suffix to get back to the control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Domain.Services;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Timing.Timezone;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data.DynamicForms.Configuration;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Timing;

namespace Peltafen.Compliance.Data.DynamicForms
{
  /// <summary>
  /// Provides a concrete implementation of the <see cref="IDynamicFormHelpers"/> contract.
  /// </summary>
  [MultiTenancySide(MultiTenancySides.Tenant)]
  public class DynamicFormHelpers : DomainService, ITransientDependency, IDynamicFormHelpers
  {
    #region Fields

    /// <summary>
    /// Used only by CreateViewAsync, to get the user-scope default time zone that stored dates are
    /// converted into before they are displayed.
    /// </summary>
    private readonly ITimeZoneService _timeZoneService;
    /// <summary>
    /// The source of every configuration read here, looked up by tenant and entity name, either
    /// synchronously or asynchronously. SetInUse and SetInUseAsync also use it to mark a
    /// configuration as in use.
    /// </summary>
    private readonly DynamicFormConfigStoreService _storeService;

    #endregion

    #region Initialization

    public DynamicFormHelpers( ITimeZoneService timeZoneService
                             , DynamicFormConfigStoreService storeService
                             )
    {
      // Makes the inherited L(...) resolve its keys, such as
      // "DynForm.Lbl.Ctl.Options.RiskLevelOf", from the "Data" source. LGlobals reads from
      // "Globals" instead.
      LocalizationSourceName = "Data";
      _timeZoneService       = timeZoneService;
      _storeService          = storeService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Looks up shared display strings from the "Globals" source: number and date formats, the
    /// Yes/No labels and the risk level labels used by CreateViewAsync and GetOptions.
    /// </summary>
    private string LGlobals(string name) => LocalizationManager.GetString("Globals", name);

    /// <summary>
    /// Adds each control configured in the form as a column (when applicable) to the given <see cref="Segment"/>.
    /// </summary>
    /// <param name="configuration">The DTO containing dynamic form configuration data.</param>
    /// <param name="databaseObject">The database object where the <paramref name="dynamicFormDataColumnName"/> column is located.</param>
    /// <param name="segment">The <see cref="Segment"/> to configure.</param>
    /// <param name="dynamicFormDataColumnName">The data column that stores the JSON object.</param>
    /// <param name="useControlLabelAsColumnAlias">Whether to use the control's <see cref="DynFormControl.Label"/> value or its <see cref="DynFormControl.Name"/> as column alias.</param>
    /// <exception cref="ArgumentNullException">The <paramref name="databaseObject"/> is null -or- <paramref name="segment"/> is null.</exception>
    public void AddControlsAsColumns(DynamicFormConfigDto configuration,
                                     DatabaseObject       databaseObject,
                                     Segment              segment,
                                     string               dynamicFormDataColumnName = "SerializedDynFormData",
                                     bool                 useControlLabelAsColumnAlias = false,
                                     bool                 FieldsAsInformacionAdicional = false
                                    )
    {
      // The arguments are checked before the configuration, so a null database object or segment
      // throws even when there is no configuration to apply.
      if (databaseObject == null) throw new ArgumentNullException(nameof(databaseObject));
      if (segment == null) throw new ArgumentNullException(nameof(segment));
      // A missing DTO or a DTO with an empty Configuration is a silent no-op, and the segment is
      // left unchanged.
      if (configuration != null && configuration.Configuration != null)
      {
        // The capacity is only an initial size hint. The list grows as needed for forms that have
        // more controls.
        List<DynFormControl> controls = new List<DynFormControl>(capacity: 24);
        FlatControlsImpl(configuration.Configuration, controls);
        // Hands the flattened list to the private segment builder, which is shared with the
        // tenant-based overload so both produce the same columns.
        AddControlsAsColumns(controls, databaseObject, segment, dynamicFormDataColumnName, useControlLabelAsColumnAlias);
      }
    }

    /// <summary>
    /// Adds each control configured in the form as a column (when applicable) to the given <see cref="Repository"/>.
    /// </summary>
    /// <param name="configuration">The DTO containing dynamic form configuration data..</param>
    /// <param name="repository">The repository to extend.</param>
    /// <exception cref="ArgumentNullException">The <paramref name="repository"/> is null.</exception>
    public void AddControlsAsColumns(DynamicFormConfigDto configuration, Repository repository)
    {
      // The repository is checked first, so a null repository throws even when the configuration
      // is null. A null configuration then returns without adding anything.
      if (repository == null) throw new ArgumentNullException(nameof(repository));
      if (configuration == null || configuration.Configuration == null) return;
      List<DynFormControl> controls = new List<DynFormControl>(capacity: 24);
      FlatControlsImpl(configuration.Configuration, controls);
      foreach (DynFormControl control in controls)
      {
        // Unlisted control types have no case and add no column. This mapping is repeated in the
        // tenant-based repository overload, so a change to one must be made to the other to keep
        // their column definitions in step.
        switch (control.Type)
        {
          // Both text types become a 256-character string column whose Mandatory flag follows the
          // control's Required setting.
          case ControlType.SingleLineOfText:
          case ControlType.MultiLineOfText:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = DataType.String,
              CharacterLength = 256,
              Validation = new ValidationProperties
              {
                Mandatory = control.Required
              }
            });
            break;

          // When DecimalDigits is null it counts as 0 and gives Integer. When it is 2 the column
          // is Decimal. The min and max bounds are carried into validation.
          case ControlType.Number:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = (control.DecimalDigits ?? 0) > 0 ? DataType.Decimal : DataType.Integer,
              Validation = new ValidationProperties
              {
                Mandatory = control.Required,
                MaxValue = control.MaxValue,
                MinValue = control.MinValue
              }
            });
            break;

          case ControlType.Date:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = DataType.Date,
              Validation = new ValidationProperties
              {
                Mandatory = control.Required
              }
            });
            break;

          // Yes/no columns get no Validation object, so the control's Required flag is not carried
          // over for this type.
          case ControlType.YesNo:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = DataType.Boolean
            });
            break;

          // A single select is stored as a 256-character string and flagged HasOptions. Its
          // ColumnName is the control name, which is the same key AddControlsOptions uses for the
          // option lists it builds.
          case ControlType.SingleSelect:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = DataType.String,
              CharacterLength = 256,
              HasOptions = true,
              Validation = new ValidationProperties
              {
                Mandatory = control.Required
              }
            });
            break;
        }
      }
    }

    /// <summary>
    /// Adds each control configured in the form as a column (when applicable) to the given <see cref="Repository"/>.
    /// </summary>
    /// <param name="tenantId">The tenant's ID from which the dynamic form configuration is to be taken.</param>
    /// <param name="entityName">The name of the entity, or module, for which to return the configuration.</param>
    /// <param name="repository">The repository to extend.</param>
    /// <exception cref="ArgumentNullException">The <paramref name="repository"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="entityName"/> is null or white space.</exception>
    public void AddControlsAsColumns(int tenantId, string entityName, Repository repository)
    {
      // The tenant, then the entity name, then the repository are checked before the store is
      // read.
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      if (repository == null) throw new ArgumentNullException(nameof(repository));
      // FlatControls reads and deserializes the configuration synchronously. An entity with no
      // configuration yields an empty list, so no columns are added.
      foreach (DynFormControl control in FlatControls(tenantId, entityName:entityName))
      {
        switch (control.Type)
        {
          case ControlType.SingleLineOfText:
          case ControlType.MultiLineOfText:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = DataType.String,
              CharacterLength = 256,
              Validation = new ValidationProperties
              {
                Mandatory = control.Required
              }
            });
            break;

          case ControlType.Number:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = (control.DecimalDigits ?? 0) > 0 ? DataType.Decimal : DataType.Integer,
              Validation = new ValidationProperties
              {
                Mandatory = control.Required,
                MaxValue = control.MaxValue,
                MinValue = control.MinValue
              }
            });
            break;

          case ControlType.Date:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = DataType.Date,
              Validation = new ValidationProperties
              {
                Mandatory = control.Required
              }
            });
            break;

          case ControlType.YesNo:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = DataType.Boolean
            });
            break;

          case ControlType.SingleSelect:
            repository.Columns.Add(new RepositoryColumn
            {
              Name = control.Label,
              ColumnName = control.Name,
              DataType = DataType.String,
              CharacterLength = 256,
              HasOptions = true,
              Validation = new ValidationProperties
              {
                Mandatory = control.Required
              }
            });
            break;
        }
      }
    }

    /// <summary>
    /// Adds each control configured in the form as a column (when applicable) to the given <see cref="Segment"/>.
    /// </summary>
    /// <param name="tenantId">The tenant's ID from which the dynamic form configuration is to be taken.</param>
    /// <param name="entityName">The name of the entity, or module, for which to return the configuration.</param>
    /// <param name="databaseObject">The database object where the <paramref name="dynamicFormDataColumnName"/> column is located.</param>
    /// <param name="segment">The <see cref="Segment"/> to configure.</param>
    /// <param name="dynamicFormDataColumnName">The data column that stores the JSON object.</param>
    /// <param name="useControlLabelAsColumnAlias">Whether to use the control's <see cref="DynFormControl.Label"/> value or its <see cref="DynFormControl.Name"/> as column alias.</param>
    /// <exception cref="ArgumentNullException">The <paramref name="databaseObject"/> is null -or- <paramref name="segment"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="entityName"/> is null or white space.</exception>
    public void AddControlsAsColumns(int           tenantId,
                                     string        entityName,
                                     DatabaseObject databaseObject,
                                     Segment       segment,
                                     string        dynamicFormDataColumnName = "SerializedDynFormData",
                                     bool          useControlLabelAsColumnAlias = false
                                    )
    {
      // All the arguments are validated before the configuration is loaded. Without a
      // configuration the list is empty and the segment stays unchanged.
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      if (databaseObject == null) throw new ArgumentNullException(nameof(databaseObject));
      if (segment == null) throw new ArgumentNullException(nameof(segment));
      AddControlsAsColumns(FlatControls(tenantId, entityName:entityName), databaseObject, segment, dynamicFormDataColumnName, useControlLabelAsColumnAlias);
    }

    /// <summary>
    /// Each added column reads from the JSON held in the dynamicFormDataColumnName column, at the
    /// path "$.controls.{Name}". Its alias is the control's Label when useControlLabelAsColumnAlias
    /// is set and its Name otherwise. Control types other than the five listed add nothing.
    /// </summary>
    private void AddControlsAsColumns( List<DynFormControl> controls
                                     , DatabaseObject        databaseObject
                                     , Segment               segment
                                     , string                dynamicFormDataColumnName
                                     , bool                  useControlLabelAsColumnAlias
                                     )
    {
      foreach (DynFormControl control in controls)
      {
        switch (control.Type)
        {
          case ControlType.SingleLineOfText:
          case ControlType.MultiLineOfText:
            // For a control named "Income" the path is "$.controls.Income", and the alias is
            // "Income" unless labels are requested.
            segment.Statement.Columns.Add(new DynFormJsonValueColumn(name: useControlLabelAsColumnAlias ? control.Label : control.Name,
                                                                     columnName: dynamicFormDataColumnName,
                                                                     path: $"$.controls.{control.Name}",
                                                                     databaseObject: databaseObject,
                                                                     type: DataType.String)
                                         );
            break;

          // The type is picked the same way as in the repository mapping: Decimal when
          // DecimalDigits is above zero, Integer otherwise.
          case ControlType.Number:
            segment.Statement.Columns.Add(new DynFormJsonValueColumn(name: useControlLabelAsColumnAlias ? control.Label : control.Name,
                                                                     columnName: dynamicFormDataColumnName,
                                                                     path: $"$.controls.{control.Name}",
                                                                     databaseObject: databaseObject,
                                                                     type: (control.DecimalDigits ?? 0) > 0 ? DataType.Decimal : DataType.Integer)
                                         );
            break;

          case ControlType.Date:
            segment.Statement.Columns.Add(new DynFormJsonValueColumn(name: useControlLabelAsColumnAlias ? control.Label : control.Name,
                                                                     columnName: dynamicFormDataColumnName,
                                                                     path: $"$.controls.{control.Name}",
                                                                     databaseObject: databaseObject,
                                                                     type: DataType.Date)
                                         );
            break;

          case ControlType.YesNo:
            segment.Statement.Columns.Add(new DynFormJsonValueColumn(name: useControlLabelAsColumnAlias ? control.Label : control.Name,
                                                                     columnName: dynamicFormDataColumnName,
                                                                     path: $"$.controls.{control.Name}",
                                                                     databaseObject: databaseObject,
                                                                     type: DataType.Boolean)
                                         );
            break;

          // A single select adds four columns that all read the same JSON path: the raw value,
          // then three option-based columns. For a control named "Sector" the name aliases are
          // "Sector", "Sector.Description", "Sector.RiskLevel.Info" and "Sector.RiskLevel".
          case ControlType.SingleSelect:
            segment.Statement.Columns.Add(new DynFormJsonValueColumn(name: useControlLabelAsColumnAlias ? control.Label : control.Name,
                                                                     columnName: dynamicFormDataColumnName,
                                                                     path: $"$.controls.{control.Name}",
                                                                     databaseObject: databaseObject,
                                                                     type: DataType.String)
                                         );
            // With label aliases the first part is the localized "RiskLevelOf" text formatted with
            // the label, followed by ".Description". This column and the next one are strings and
            // are not encoded.
            segment.Statement.Columns.Add(new DynFormOptionsJsonValueColumn(jsonColumnName: dynamicFormDataColumnName,
                                                                            jsonPath: $"$.controls.{control.Name}",
                                                                            options: control.Options,
                                                                            columnAlias: useControlLabelAsColumnAlias ? $"{L("DynForm.Lbl.Ctl.Options.RiskLevelOf", control.Label)}.Description" : $"{control.Name}.Description",
                                                                            databaseObject: databaseObject,
                                                                            dataType: DataType.String,
                                                                            inherited: false,
                                                                            isEncoded: false
                                                                           )
                                         );
            segment.Statement.Columns.Add(new DynFormOptionsJsonValueColumn(jsonColumnName: dynamicFormDataColumnName,
                                                                            jsonPath: $"$.controls.{control.Name}",
                                                                            options: control.Options,
                                                                            columnAlias: useControlLabelAsColumnAlias ? $"{L("DynForm.Lbl.Ctl.Options.RiskLevelOf", control.Label)}.RiskLevel.Info" : $"{control.Name}.RiskLevel.Info",
                                                                            databaseObject: databaseObject,
                                                                            dataType: DataType.String,
                                                                            inherited: false,
                                                                            isEncoded: false
                                                                           )
                                         );
            // This last column is an Integer marked isEncoded. Its name form "{Name}.RiskLevel"
            // matches the companion column the DataSet builder adds and the suffix that
            // FindControl and GetOptions strip. With label aliases it takes the localized text
            // alone, with no suffix.
            segment.Statement.Columns.Add(new DynFormOptionsJsonValueColumn(jsonColumnName: dynamicFormDataColumnName,
                                                                            jsonPath: $"$.controls.{control.Name}",
                                                                            options: control.Options,
                                                                            columnAlias: useControlLabelAsColumnAlias ? $"{L("DynForm.Lbl.Ctl.Options.RiskLevelOf", control.Label)}" : $"{control.Name}.RiskLevel",
                                                                            databaseObject: databaseObject,
                                                                            dataType: DataType.Integer,
                                                                            inherited: false,
                                                                            isEncoded: true
                                                                           )
                                         );
            break;
        }
      }
    }

    /// <summary>
    /// Adds each control configured in the form as a column (when applicable) to the given <see cref="DataSet"/>.
    /// Column names follow the segment columns built for the same form: the control's name, and for
    /// a single select also its "{name}.RiskLevel" column.
    /// </summary>
    /// <param name="configuration">The DTO containing dynamic form configuration data.</param>
    /// <param name="dataSet">The data set to extend.</param>
    /// <param name="notForRiskMatrixConcept">Marks the added columns as not usable in risk matrix concepts.</param>
    /// <param name="notForRuleBuilding">Marks the added columns as not usable in rules.</param>
    /// <exception cref="ArgumentNullException">The <paramref name="dataSet"/> is null.</exception>
    public void AddControlsAsColumns(DynamicFormConfigDto configuration, DataSet dataSet, bool notForRiskMatrixConcept = false, bool notForRuleBuilding = false)
    {
      // A null data set throws before the configuration is looked at. A missing configuration then
      // adds nothing.
      if (dataSet == null) throw new ArgumentNullException(nameof(dataSet));
      if (configuration == null || configuration.Configuration == null) return;
      List<DynFormControl> controls = new List<DynFormControl>(capacity: 24);
      FlatControlsImpl(configuration.Configuration, controls);
      AddControlsAsColumns(controls, dataSet, notForRiskMatrixConcept, notForRuleBuilding);
    }

    /// <summary>
    /// Adds each control of the tenant's form for <paramref name="entityName"/> as a column (when applicable) to the given <see cref="DataSet"/>.
    /// </summary>
    public void AddControlsAsColumns(int tenantId, string entityName, DataSet dataSet, bool notForRiskMatrixConcept = false, bool notForRuleBuilding = false)
    {
      // The tenant, entity name and data set are checked before the store is read. An entity with
      // no configuration adds no columns.
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      if (dataSet == null) throw new ArgumentNullException(nameof(dataSet));
      AddControlsAsColumns(FlatControls(tenantId, entityName: entityName), dataSet, notForRiskMatrixConcept, notForRuleBuilding);
    }

    /// <summary>
    /// Builds one DataSetColumn per supported control. A single select gets a second column as
    /// well, so its columns line up with the segment aliases that use the control name.
    /// </summary>
    private void AddControlsAsColumns(List<DynFormControl> controls, DataSet dataSet, bool notForRiskMatrixConcept, bool notForRuleBuilding)
    {
      foreach (DynFormControl control in controls)
      {
        DataType dataType;
        switch (control.Type)
        {
          case ControlType.SingleLineOfText:
          case ControlType.MultiLineOfText:
            dataType = DataType.String;
            break;
          case ControlType.Number:
            dataType = (control.DecimalDigits ?? 0) > 0 ? DataType.Decimal : DataType.Integer;
            break;
          case ControlType.Date:
            dataType = DataType.Date;
            break;
          case ControlType.YesNo:
            dataType = DataType.Boolean;
            break;
          case ControlType.SingleSelect:
            dataType = DataType.String;
            break;
          // Unsupported control types skip to the next control, so dataType is always assigned
          // before it is used below.
          default:
            continue;
        }
        // The column takes the control's name as its name and its label as its caption. Only
        // single selects are flagged HasValueOptions. The two "not for" flags apply the same way
        // to every column added in this call.
        dataSet.Columns.Add(new DataSetColumn(control.Name, control.Label)
        {
          DataType = dataType,
          HasValueOptions = control.Type == ControlType.SingleSelect,
          NotForRiskMatrixConcept = notForRiskMatrixConcept,
          NotForRuleBuilding = notForRuleBuilding
        });
        // The companion "{Name}.RiskLevel" column is an Integer captioned with the localized
        // "RiskLevelOf" text. GetOptions answers this name with the fixed levels 0 to 5.
        if (control.Type == ControlType.SingleSelect)
        {
          dataSet.Columns.Add(new DataSetColumn($"{control.Name}.RiskLevel", L("DynForm.Lbl.Ctl.Options.RiskLevelOf", control.Label))
          {
            DataType = DataType.Integer,
            NotForRiskMatrixConcept = notForRiskMatrixConcept,
            NotForRuleBuilding = notForRuleBuilding
          });
        }
      }
    }

    /// <summary>
    /// Appends one RepositoryColumnOptions for every control that has at least one option, whatever
    /// its type, keyed by the control name. The list is not cleared first, so calling this twice
    /// appends the same entries again.
    /// </summary>
    public void AddControlsOptions(int tenantId, string entityName, List<RepositoryColumnOptions> repositoryColumnOptions)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (string.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      if (repositoryColumnOptions == null) throw new ArgumentNullException(nameof(repositoryColumnOptions));
      foreach (DynFormControl control in FlatControls(tenantId, entityName: entityName).Where(x => x.Options != null && x.Options.Count > 0))
      {
        RepositoryColumnOptions columnOptions = new RepositoryColumnOptions
        {
          ColumnName = control.Name
        };
        // The options keep their configured order here, unlike GetOptions, which sorts them by
        // text.
        foreach (DynFormOption option in control.Options)
          columnOptions.Options.Add(new RepositoryColumnOption(text: option.Text, value: option.Value));
        repositoryColumnOptions.Add(columnOptions);
      }
    }

    /// <summary>
    /// Returns null when the serialized data is blank or the entity has no configuration. Otherwise
    /// it returns a view that mirrors the tabs, groups and controls of the configuration, with each
    /// value rendered as display text.
    /// </summary>
    public async Task<FormView> CreateViewAsync(int tenantId, string entityName, string serializedData)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      // Blank data returns null before the store is read at all.
      if (String.IsNullOrWhiteSpace(serializedData)) return null;
      DynamicFormConfig         config = await _storeService.GetConfigurationAsync(tenantId, entityName);
      if (config == null) return null;
      // The entity is mapped to the DTO because DeserializeDynFormData takes the DTO form.
      DynamicFormConfigDto      cnfg   = ObjectMapper.Map<DynamicFormConfigDto>(config);
      DynFormData               data   = serializedData.DeserializeDynFormData(cnfg);
      // Integer format with no decimals, using the localized separators. With "." for grouping,
      // 1234567 renders as "1.234.567".
      NumberFormatInfo          intf   = new NumberFormatInfo { NumberDecimalDigits = 0, NumberGroupSeparator = LGlobals("Fmt.NumberGroupSeparator"), NumberDecimalSeparator = LGlobals("Fmt.NumberDecimalSeparator") };
      // This single instance is shared by all decimal controls. Its NumberDecimalDigits is
      // overwritten for each control before formatting, so the initial value of 2 is replaced
      // before every use.
      NumberFormatInfo          decf   = new NumberFormatInfo { NumberDecimalDigits = 2, NumberGroupSeparator = LGlobals("Fmt.NumberGroupSeparator"), NumberDecimalSeparator = LGlobals("Fmt.NumberDecimalSeparator") };
      DateTime?                 maybe;
      // Dates are shown in the user-scope default time zone for this tenant, resolved once for the
      // whole view.
      string                    tzId   = await _timeZoneService.GetDefaultTimezoneAsync(settingScopes: global::Abp.Configuration.SettingScopes.User, tenantId: tenantId);
      FormView                  fm     = new FormView();
      foreach (DynFormTab tab in cnfg.Configuration.Tabs)
      {
        FormTabView view = new FormTabView { Label = tab.Label };
        foreach (DynFormGroup group in tab.Groups)
        {
          FormGroupView groupView = new FormGroupView { Legend = group.Legend };
          foreach (DynFormControl control in group.Controls)
          {
            // Every control gets a view entry, including types that have no case below. The value
            // stays "" unless matching data is found and formatted.
            FormControlView cview = new FormControlView
            {
              Label  = control.Label,
              Value = ""
            };
            // Data entries are matched to controls by name, and the first match wins. A control
            // with no stored entry shows an empty value.
            DynFormDataControl dc = data.Controls.FirstOrDefault(x => x.ControlName == control.Name);
            if (dc != null)
            {
              switch (control.Type)
              {
                case ControlType.SingleLineOfText:
                case ControlType.MultiLineOfText:
                  cview.Value = dc.TextValue ?? "";
                  break;

                case ControlType.Number:
                  // A null numeric value leaves the display empty instead of showing 0.
                  if (dc.NumericValue != null)
                  {
                    if ((control.DecimalDigits??0) > 0)
                    {
                      decf.NumberDecimalDigits = (control.DecimalDigits??0);
                      // The "N" format applies the group separator and the control's digit count.
                      // With DecimalDigits 2, a "," group separator and a "." decimal separator,
                      // 1234.5 becomes "1,234.50".
                      cview.Value              = ((decimal)(dc.NumericValue??0)).ToString("N", decf);
                    }
                    else
                    {
                      cview.Value = ((decimal)(dc.NumericValue??0)).ToString("N", intf);
                    }
                  }
                  break;

                case ControlType.Date:
                  if (dc.DateValue != null)
                  {
                    // The stored date is converted from UTC into the user's time zone. If the
                    // conversion yields null, the value stays empty. Otherwise it is formatted
                    // with the localized "Fmt.Date" pattern.
                    maybe = TimezoneHelper.ConvertFromUtc(dc.DateValue, tzId);
                    if (maybe != null) cview.Value = maybe.Value.ToString(LGlobals("Fmt.Date"));
                  }
                  break;

                case ControlType.YesNo:
                  // When a stored entry exists, a false value shows the localized "No" label
                  // rather than an empty value.
                  cview.Value = dc.BooleanValue ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No");
                  break;

                case ControlType.SingleSelect:
                  // The stored value is looked up among the options. With an option whose Text is
                  // "Banking" and whose Value is "B", a stored "B" shows "Banking", while an
                  // unknown "Z" falls back to "Z" as stored.
                  DynFormOption opt = control.Options.FirstOrDefault(x => x.Value == dc.TextValue);
                  cview.Value = opt?.Text ?? (dc.TextValue ?? "");
                  break;
              }
            }
            groupView.Controls.Add(cview);
          }
          view.Groups.Add(groupView);
        }
        fm.Tabs.Add(view);
      }
      return fm;
    }

    /// <summary>
    /// Maps a column name back to its control. A companion name such as "Sector.RiskLevel" becomes
    /// "Sector". A blank name throws even when there is no configuration. The search follows tab,
    /// group and control order and returns the first control with that name, or null when there is
    /// none.
    /// </summary>
    public DynFormControl FindControl(DynamicFormConfigDto configuration, string controlName)
    {
      if (String.IsNullOrWhiteSpace(controlName)) throw new ArgumentException($"'{nameof(controlName)}' cannot be null or whitespace.", nameof(controlName));
      string                ctnm = controlName.EndsWith(".RiskLevel") ? controlName.Replace(".RiskLevel", "") : controlName;
      if (configuration != null && configuration.Configuration != null)
      {
        foreach (DynFormTab tab in configuration.Configuration.Tabs)
        {
          foreach (DynFormGroup group in tab.Groups)
          {
            foreach (DynFormControl control in group.Controls)
            {
              if (control.Name == ctnm)
                return control;
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Deserializes the stored JSON into a DynForm, passing a new DynForm to DeserializeFromJson,
    /// then flattens it. When the store has no configuration for the entity, the result is an empty
    /// list rather than null.
    /// </summary>
    public List<DynFormControl> FlatControls(int tenantId, string entityName)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      List<DynFormControl>          controls = new List<DynFormControl>(capacity: 24);
      DynamicFormConfig             config = _storeService.GetConfiguration(tenantId, entityName);
      if (config != null)
        FlatControlsImpl(config.SerializedConfiguration.DeserializeFromJson<DynForm>(new DynForm()), controls);
      return controls;
    }

    /// <summary>
    /// Does the same as FlatControls, but awaits the store read.
    /// </summary>
    public async Task<List<DynFormControl>> FlatControlsAsync(int tenantId, string entityName)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      List<DynFormControl>          result = new List<DynFormControl>(capacity: 24);
      DynamicFormConfig             config = await _storeService.GetConfigurationAsync(tenantId, entityName);
      if (config != null)
        FlatControlsImpl(config.SerializedConfiguration.DeserializeFromJson<DynForm>(new DynForm()), result);
      return result;
    }

    /// <summary>
    /// Flattens depth-first in tab, group and control order, appending to result without clearing
    /// it. Controls that share a name are all kept, so callers that match by name see the first
    /// one.
    /// </summary>
    private static void FlatControlsImpl(DynForm dynForm, List<DynFormControl> result)
    {
      foreach (DynFormTab tab in dynForm.Tabs)
      {
        foreach (DynFormGroup group in tab.Groups)
        {
          foreach (DynFormControl control in group.Controls)
            result.Add(control);
        }
      }
    }

    /// <summary>
    /// Passes -1 as the version to the overload below.
    /// </summary>
    public DynamicFormConfigDto GetConfiguration(int tenantId, string entityName)
      => GetConfiguration(tenantId, entityName, -1);

    /// <summary>
    /// The tenant and entity name are validated, then whatever configuration the store returns for
    /// that version is mapped to the DTO.
    /// </summary>
    public DynamicFormConfigDto GetConfiguration(int tenantId, string entityName, int version)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      return ObjectMapper.Map<DynamicFormConfigDto>(_storeService.GetConfiguration(tenantId, entityName, version));
    }

    public DynamicFormConfigDto[] GetConfigurations(int tenantId, string entityName)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      return ObjectMapper.Map<DynamicFormConfigDto[]>(_storeService.GetConfigurations(tenantId, entityName));
    }

    /// <summary>
    /// Wraps the synchronous call, so the work runs on the caller's thread and the task is already
    /// complete when it is returned.
    /// </summary>
    public Task<DynamicFormConfigDto[]> GetConfigurationsAsync(int tenantId, string entityName) => Task.FromResult(GetConfigurations(tenantId, entityName));

    /// <summary>
    /// Returns every configuration the store holds for the tenant, across all its entities, mapped
    /// to DTOs.
    /// </summary>
    public DynamicFormConfigDto[] GetConfigurations(int tenantId)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      return ObjectMapper.Map<DynamicFormConfigDto[]>(_storeService.GetConfigurations(tenantId));
    }

    public Task<DynamicFormConfigDto[]> GetConfigurationsAsync(int tenantId) => Task.FromResult(GetConfigurations(tenantId));

    /// <summary>
    /// Returns the value choices for a control or for its ".RiskLevel" companion, or null when the
    /// control is missing or has no applicable choices. The configuration is reloaded from the
    /// store on every call through FlatControls.
    /// </summary>
    public NameValue[] GetOptions(int tenantId, string entityName, string controlName)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      if (String.IsNullOrWhiteSpace(controlName)) throw new ArgumentException($"'{nameof(controlName)}' cannot be null or whitespace.", nameof(controlName));
      string ctnm = controlName.EndsWith(".RiskLevel") ? controlName.Replace(".RiskLevel", "") : controlName;
      DynFormControl control = FlatControls(tenantId, entityName).FirstOrDefault(x => x.Name == ctnm);
      if (control != null)
      {
        // Yes/no is checked first and ignores any suffix. Its values "False" and "True" are the
        // text forms of a boolean.
        if (control.Type == ControlType.YesNo)
        {
          return new[]
          {
            new NameValue(LGlobals("Lbl.No"), "False"),
            new NameValue(LGlobals("Lbl.Yes"), "True")
          };
        }
        // The suffix is tested on the original name, so "Sector.RiskLevel" returns the fixed
        // levels "0" to "5" with localized labels, while "Sector" falls through to the option
        // list.
        if (control.Type == ControlType.SingleSelect && controlName.EndsWith(".RiskLevel"))
        {
          return new[]
          {
            new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
            new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
            new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
            new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
            new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
            new NameValue(LGlobals("Lbl.RiskLevel.5"), "5")
          };
        }
        if (control.Type == ControlType.SingleSelect && control.Options.Any())
        {
          // The option list is sorted by display text, so its order can differ from the configured
          // order that AddControlsOptions keeps.
          return control.Options.OrderBy(x => x.Text)
                               .Select(x => new NameValue(x.Text, x.Value))
                               .ToArray();
        }
      }
      return null;
    }

    /// <summary>
    /// Returns null when the serialized data is absent or the entity has no configuration.
    /// Otherwise it deserializes the data against the mapped configuration.
    /// </summary>
    public async Task<DynFormData> LoadDynamicFormDataAsync(int tenantId, string entityName, string serializedData)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      if (serializedData.IsPresent())
      {
        DynamicFormConfig config = await _storeService.GetConfigurationAsync(tenantId, entityName);
        if (config != null)
        {
          DynamicFormConfigDto cnfg = ObjectMapper.Map<DynamicFormConfigDto>(config);
          return serializedData.DeserializeDynFormData(cnfg);
        }
      }
      return null;
    }

    /// <summary>
    /// Copies values from the model into form data for every configured control whose name is also
    /// a model column. A null configuration returns null before the model is checked.
    /// </summary>
    public DynFormData MergeDynamicFormData(DynamicFormConfigDto config, string currentData, IDataModel model)
    {
      if (config == null) return null;
      if (model == null) throw new ArgumentNullException(nameof(model));
      List<DynFormControl>          controls = new List<DynFormControl>(capacity: 24);
      FlatControlsImpl(config.Configuration, controls);
      // Existing data is deserialized and updated in place. Entries for controls that are not
      // model columns keep their stored values, and entries that match no configured control are
      // left untouched.
      DynFormData                   data = currentData.IsPresent() ? currentData.DeserializeDynFormData(config) : new DynFormData();
      // The result is stamped with the configuration's entity name and version, even when it
      // started from existing data.
      data.EntityName = config.EntityName;
      data.Version    = config.Version;
      foreach (DynFormControl control in controls)
      {
        if (model.HasColumn(control.Name))
        {
          DynFormDataControl ctl = data.Controls.FirstOrDefault(x => x.ControlName == control.Name);
          // A missing entry is created with the control's type and name. Control types other than
          // the six below get an entry but no value.
          if (ctl == null)
          {
            ctl             = new DynFormDataControl { Type = control.Type, ControlName = control.Name };
            data.Controls.Add(ctl);
          }
          switch (control.Type)
          {
            case ControlType.SingleLineOfText:
            case ControlType.MultiLineOfText:
            // A single select stores the chosen option value as text, which CreateViewAsync later
            // resolves to the option's display text.
            case ControlType.SingleSelect:
              ctl.TextValue = model.GetValueOrDefault<string>(control.Name);
              break;

            case ControlType.Number:
              ctl.NumericValue = model.GetValueOrDefault<decimal?>(control.Name);
              break;

            case ControlType.Date:
              ctl.DateValue = model.GetValueOrDefault<DateTime?>(control.Name);
              break;

            case ControlType.YesNo:
              // The value is read as a non-nullable bool, so a model value that yields the default
              // comes through as false.
              ctl.BooleanValue = model.GetValueOrDefault<bool>(control.Name);
              break;
          }
        }
      }
      return data;
    }

    /// <summary>
    /// Validates the arguments, loads the current configuration synchronously and returns null when
    /// there is none. Otherwise it delegates to the DTO overload.
    /// </summary>
    public DynFormData MergeDynamicFormData(int tenantId, string entityName, string currentData, IDataModel model)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      if (model == null) throw new ArgumentNullException(nameof(model));
      DynamicFormConfig cnfg = _storeService.GetConfiguration(tenantId, entityName);
      if (cnfg == null) return null;
      return MergeDynamicFormData(config: ObjectMapper.Map<DynamicFormConfigDto>(cnfg),
                                  currentData: currentData,
                                  model: model);
    }

    /// <summary>
    /// Marks the entity's configuration as in use by its Id. When the entity has no configuration
    /// this does nothing.
    /// </summary>
    public void SetInUse(int tenantId, string entityName)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      DynamicFormConfig       config = _storeService.GetConfiguration(tenantId, entityName);
      if (config != null)
        _storeService.SetInUse(config.Id);
    }

    /// <summary>
    /// Does the same as SetInUse, but awaits both the lookup and the update.
    /// </summary>
    public async Task SetInUseAsync(int tenantId, string entityName)
    {
      ThrowHelper.EnsureTenantId(tenantId);
      if (String.IsNullOrWhiteSpace(entityName)) throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
      DynamicFormConfig       config = await _storeService.GetConfigurationAsync(tenantId, entityName);
      if (config != null)
        await _storeService.SetInUseAsync(config.Id);
    }

    #endregion
  }
}
