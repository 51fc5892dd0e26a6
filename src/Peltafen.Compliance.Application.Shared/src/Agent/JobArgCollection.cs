/*
 * Names a list of JobArg entries so JobArgs can hold a job's arguments.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Agent
{
    public class JobArgCollection : List<JobArg>
    {
    }
}
