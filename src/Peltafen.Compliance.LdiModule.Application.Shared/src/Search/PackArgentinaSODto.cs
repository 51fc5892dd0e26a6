/*
 * One Argentina SO pack result: tax id, subject type, state, message and creation date, plus Error
 * and Codigo; FechaCreacion is not nullable.
 */
using System;

namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackArgentinaSODto
    {
        public string Cuit { get; set; }

        public string TipoSujeto { get; set; }

        public string Estado { get; set; }

        public string Mensaje { get; set; }

        public DateTime FechaCreacion { get; set; }

        public string Error { get; set; }

        public string Codigo { get; set; }
    }
}
