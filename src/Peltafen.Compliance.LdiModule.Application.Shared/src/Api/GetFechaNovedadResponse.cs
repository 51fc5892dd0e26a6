/*
 * Wraps the single FechaNovedad date and time that the service returns.
 */
using System;

namespace Peltafen.Compliance.LdiModule.Api
{
    public class GetFechaNovedadResponse
    {
        public DateTime FechaNovedad { get; set; }
    }
}
