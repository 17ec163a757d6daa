using MELMERO.CommunicationClient;
using MELMERO.CommunicationClient.Interfaces;

using System.Windows;
using System.Windows.Controls;
using MELMERO.Lists;
using MELMERO.nalog.unify_report_new;
using System.Windows.Media.Animation;
using MELMERO.nalog.kiz;
using MELMERO.nalog.cis_info.data_verification_visual;
using System.Windows.Threading;
using System.Collections.Concurrent;
using MELMERO.Ini;
using MELMERO.CommunicationClient.Devices;
using System.Runtime;
using DocumentFormat.OpenXml.Packaging;

namespace LabelArm
{
    /// <summary>
    /// The three operating modes. In History.GetNewTag, Marking keeps saved time and status only
    /// for Sent tags, and any other mode keeps them for every known tag.
    /// </summary>
    public enum AppStatus { Marking, EPCEdit, Defectives };

    
    

}
