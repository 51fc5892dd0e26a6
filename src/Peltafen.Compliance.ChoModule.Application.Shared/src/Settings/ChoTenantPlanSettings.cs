using System.Collections.Generic;

namespace Peltafen.Compliance.ChoModule.Settings
{
    /// <summary>
    /// Grid column ids shown per subscription tier; the ids match CheckOneGridDto property names.
    /// </summary>
    public class ChoTenantPlanSettings
    {
        public List<string> Cols { get; set; }

        /// <summary>
        /// Rebuilds Cols from scratch on each call; an unknown plan yields an empty list.
        /// </summary>
        public void PreparePlan(string plan, bool withNSE )
        {
            Cols = new List<string>();
            // Base columns shared by every known plan.
            if (plan == "premium" || plan == "bronce" || plan == "plata" || plan == "oro")
            {
                Cols.Add("ic"); //Identificacion
                Cols.Add("n"); //Nombre
                Cols.Add("fr"); //LastUpdate
                Cols.Add("em"); //CheckOneTriggered
                Cols.Add("pe"); //PEP
                Cols.Add("s"); //SujetoObligado
                Cols.Add("t"); //Terrorismo
                Cols.Add("sn"); //Sancionado
                Cols.Add("f"); //RelFam
                Cols.Add("nd"); //Defuncion
                Cols.Add("li"); //Propietario Inmobiliario
                Cols.Add("ts"); //Tipo Sociedad
            }

            // Bronze and up; the NSE columns come only when withNSE is true.
            if(plan== "bronce" || plan == "plata" || plan == "oro")
            {
                if(withNSE)
                {
                    Cols.Add("x");  //NSE Clase
                    Cols.Add("xx"); //NSE Max
                    Cols.Add("xn"); //NSE Min
                }
                Cols.Add("cr"); //IngresoEstimado
                Cols.Add("cm"); //Compras Ultimos 12 meses
            }

            // Silver and gold only.
            if (plan == "plata" || plan == "oro")
            {
                Cols.Add("c"); //Creditos
                Cols.Add("cd"); //Credito Promedio
                Cols.Add("ef"); //Estado Fiscal
                Cols.Add("im"); //Importaciones
                Cols.Add("ex"); // Exportaciones
                Cols.Add("se"); //Seguros
                Cols.Add("pr"); //Profesion
                Cols.Add("ec"); //Estado Civil
                Cols.Add("m");
            }

            // Gold only.
            if(plan== "oro")
            {
                Cols.Add("rs"); //RelSoc
                Cols.Add("rf"); //RelFinanc
                Cols.Add("r");  //Bancos
                Cols.Add("q");  //Quiebras
            }

            // Premium shares these with silver and gold but not with bronze.
            if(plan== "premium" || plan == "plata" || plan== "oro")
            {
                Cols.Add("fn"); //FechaNacimiento
                Cols.Add("e"); //EdadPersona
                Cols.Add("cl"); //Clase
                Cols.Add("fj"); //Fuente de Informacion
                Cols.Add("g");
                Cols.Add("l"); //Legales
                Cols.Add("d"); //Domicilios
                Cols.Add("tl"); //Telefonos
                Cols.Add("dm"); //Domicilio
                Cols.Add("d_"); //Domicilios
                /// NuevasColumnas
                Cols.Add("p"); //Provincia
                Cols.Add("lo"); //Localidad
                Cols.Add("pi"); //Pais
                Cols.Add("cp"); //Codigo Postal
                Cols.Add("b"); //Boletines Oficiales
                Cols.Add("a_"); //Actividades
                Cols.Add("ip_"); //Imp Ganancias
                Cols.Add("lu"); //TieneLicitaciones
                Cols.Add("na"); //NoticiasAdversas
            }

            // Premium alone gets these columns, so premium is not a strict superset of gold.
            if(plan == "premium")
            {
                Cols.Add("sm"); //MontoMoratoria
                Cols.Add("cq"); //Cheques rechazados
                Cols.Add("hr"); //Historial Crediticio
                Cols.Add("je"); //Juicios
                Cols.Add("ct"); //Comprobantes Truchos
                //Nuevas Columnas 
                Cols.Add("dmf"); //Domicilio Fiscal
                Cols.Add("df"); //Fallido
                Cols.Add("pf"); //Provincia Fiscal
                Cols.Add("pif"); //Pais Fiscal
                Cols.Add("cpf"); //Codigo Postal Fiscal
                Cols.Add("fi"); //Fecha Inscripcion
                Cols.Add("tp"); //Tipo de Persona
                Cols.Add("pn"); //Pais Nacimiento
                Cols.Add("ps"); //Persona Severa
                Cols.Add("sb"); //Solicitud de Busqueda
                Cols.Add("mb"); //Monto Busqueda
                Cols.Add("sv"); //Severidad Busqueda
                Cols.Add("rt"); //Requiere Tareas
                Cols.Add("ti"); //Tipo de Informacion

            }
        }
    }
}
