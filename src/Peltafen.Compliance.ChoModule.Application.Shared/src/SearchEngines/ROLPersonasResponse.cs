/*
 * ROLPersonasResponse holds an array of ROLPersona in Resultado next to four int fields, Pagina,
 * Paginas, Registros and Registros_Por_Pagina, which each read 0 when unset.
 */
using System;

namespace Peltafen.Compliance.ChoModule.SearchEngines
{
    public class ROLPersonasResponse
    {
        public ROLPersona[] Resultado { get; set; }
        public int Pagina { get; set; }
        public int Paginas { get; set; }
        public int Registros { get; set; }
        public int Registros_Por_Pagina { get; set; }

    }

    public class ROLPersona
    {
        /// <summary>
        /// CheckOneId is nullable, so a null value stays distinct from any stored id, while HasPdf
        /// defaults to false.
        /// </summary>
        public long? CheckOneId { get; set; }
        public bool HasPdf { get; set; }
        public string Cuit { get; set; }
        public string Nombre { get; set; }
        public string Documento { get; set; }
        public string Tipo { get; set; }
        public string Sexo { get; set; }
        /// <summary>
        /// Edad is a string here, unlike CheckOneDto.EdadPersona, which is an int?.
        /// </summary>
        public string Edad { get; set; }
        public DateTime? Fecha_Nacimiento { get; set; }
        public string Clase { get; set; }
        public string Domicilio { get; set; }
        public string Actividad { get; set; }
        public string Pais { get; set; }
        public string Solicitud { get; set; }

    }
}
