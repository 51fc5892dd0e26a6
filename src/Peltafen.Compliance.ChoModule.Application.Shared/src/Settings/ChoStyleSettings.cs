/*
 * Builds the default panel header styling and keeps it as JSON text. ChoStyleSettings.Default
 * fills a ChoStyleSettingList with one ChoStyleSettingModel per panel key, eleven in all, and then
 * serializes the list with Newtonsoft.Json into ChoPanelStyleSetting. The whole setting is
 * therefore one string that deserializes back into a ChoStyleSettingList. Each call returns a new
 * instance.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Peltafen.Compliance.ChoModule.Settings
{
    /// <summary>
    /// Holds one header's style: headerId keys the panel, bkColorId and iconColorId are int ids,
    /// and iconId holds text such as far fa-paper-plane.
    /// </summary>
    public class ChoStyleSettingModel
    {
        public string headerId { get; set; }

        public int bkColorId { get; set; }
        public string iconId { get; set; }
        public int iconColorId { get; set; }
    }
    public class ChoStyleSettingList
    {
        /// <summary>
        /// Starting with an empty list lets Default call Add at once, without a null check.
        /// </summary>
        public ChoStyleSettingList()
        {
            this.headerSettings = new List<ChoStyleSettingModel>();
        }
        public List<ChoStyleSettingModel> headerSettings { get; set; }
    }
    public class ChoStyleSettings
    {
        /// <summary>
        /// This holds the serialized list, not the model objects, so a change made to a model after
        /// serialization does not appear here.
        /// </summary>
        public string ChoPanelStyleSetting { get; set; }

        /// <summary>
        /// bkColorId runs from 1 to 8 across the first eight panels and restarts at 1, 2, 3 for
        /// Rep, Vinc and Boletines; every entry has iconColorId 7 and the same iconId.
        /// </summary>
        public static ChoStyleSettings Default()
        {
            var toReturn = new ChoStyleSettings();
            var modelList = new ChoStyleSettingList();
            var model = new ChoStyleSettingModel()
            {
                bkColorId = 1,
                headerId = "Cho.Panels.DatosPersonales",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            // Each assignment builds a new object, so entries already added keep their own values.
            model = new ChoStyleSettingModel()
            {
                bkColorId = 2,
                headerId = "Cho.Panels.Geo",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            model = new ChoStyleSettingModel()
            {
                bkColorId = 3,
                headerId = "Cho.Panels.DatosContacto",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            model = new ChoStyleSettingModel()
            {
                bkColorId = 4,
                headerId = "Cho.Panels.Regulatorio",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            model = new ChoStyleSettingModel()
            {
                bkColorId = 5,
                headerId = "Cho.Panels.Fiscal",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            model = new ChoStyleSettingModel()
            {
                bkColorId = 6,
                headerId = "Cho.Panels.Legal",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            model = new ChoStyleSettingModel()
            {
                bkColorId = 7,
                headerId = "Cho.Panels.Financiero",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            model = new ChoStyleSettingModel()
            {
                bkColorId = 8,
                headerId = "Cho.Panels.Comercial",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            model = new ChoStyleSettingModel()
            {
                bkColorId = 1,
                headerId = "Cho.Panels.Rep",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            model = new ChoStyleSettingModel()
            {
                bkColorId = 2,
                headerId = "Cho.Panels.Vinc",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            model = new ChoStyleSettingModel()
            {
                bkColorId = 3,
                headerId = "Cho.Panels.Boletines",
                iconColorId = 7,
                iconId = "far fa-paper-plane"
            };
            modelList.headerSettings.Add(model);
            // With default settings the text looks like
            // {"headerSettings":[{"headerId":"Cho.Panels.DatosPersonales","bkColorId":1,"iconId":"far
            // fa-paper-plane","iconColorId":7},...]}, with the entries in the order they were
            // added.
            toReturn.ChoPanelStyleSetting = JsonConvert.SerializeObject(modelList);
            return toReturn;
        }
    }
}
