/*
 * Eight request states; UploadImageComponent returns Done, Error and Off to Idle once handled.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Grasshopper.Kernel;
using GH_IO.Serialization;

namespace Dorreno.Templates
{
    public enum RequestState
    {
        /// <summary>
        /// Off has value zero, so an unassigned RequestState field reads as Off.
        /// </summary>
        Off,
        Idle,
        Requesting,
        Done,
        Error,
        Canceled,
        Working,
        Downloaded
    }
}
