/*
 * Main window of an RFID tag marking tool with two modes, Marking and Reading, chosen in cbMode.
 * Switching the reader on (StartMode) creates RFID.Interactor.msgQueue and starts ProcMsgQueue,
 * which drains the queue through GetMessageHelper into the TID-keyed `tags` dictionary and the
 * UI-bound obsTags. In Marking mode a second thread, WriteMsgQueue, walks `tags`, writes each
 * unprocessed tag through RFID.Interactor.Write, sets its status and saves it to History.
 * isWorking spans Window_Loaded to Window_Closing and bounds every worker loop, while isRun
 * follows the on/off button. Reports are built from the shown Mark (and optionally Sent) tags of
 * the current organization.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using System.Diagnostics;
using System.ComponentModel;
using System.ServiceModel;
using System.Collections.ObjectModel;
using LabelArm.XML;

namespace LabelArm
{
  /// <summary>
  /// Логика взаимодействия для MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    #region Private fields

    /// <summary>
    /// True while a reader session runs, from StartMode until StopModeAsync or Window_Closing; the
    /// inner loops of both queue threads test it. volatile so the background threads see changes
    /// made on the UI thread.
    /// </summary>
    private volatile bool isRun = false;
    /// <summary>
    /// True from Window_Loaded until Window_Closing; the outer loops of all three worker threads
    /// and UpdateCounters stop once it is false.
    /// </summary>
    private volatile bool isWorking = false;

    /// <summary>
    /// Created only when a session starts in Marking mode.
    /// </summary>
    private Thread WriteMsgQueueThread;
    private Thread ProcMsgQueueThread;
    private Thread UpdateCountersThread;

    /// <summary>
    /// Organization code mapped to its GLN, refreshed by UpdateCodes with the latest config.GLN.
    /// </summary>
    private ConcurrentDictionary<string, string> orgGln = new ConcurrentDictionary<string, string>();
    private ConcurrentDictionary<string, MessageTagData> historyTagsByOrg = new ConcurrentDictionary<string, MessageTagData>();

    /// <summary>
    /// Current session's tags keyed by TID hex; cleared in StartMode. ProcMsgQueue adds entries
    /// while WriteMsgQueue changes their statuses, hence the concurrent dictionary.
    /// </summary>
    private ConcurrentDictionary<string, MessageTagData> tags = new ConcurrentDictionary<string, MessageTagData>(); //метки
    /// <summary>
    /// Bound as DataContext of the active list view. It is changed only on the UI thread, so
    /// background threads reach it through Dispatcher.Invoke.
    /// </summary>
    private ObservableCollection<MessageTagData> obsTags = new ObservableCollection<MessageTagData>();
    /// <summary>
    /// Reused buffer for PrepareTagsForReport, cleared on every call.
    /// </summary>
    private List<MessageTagData> filteredData = new List<MessageTagData>();

    /// <summary>
    /// Snapshot of the filter text box taken by FilterRefreshEvents and read by FilterEntryItem for
    /// each row.
    /// </summary>
    private string strFilter = string.Empty;//колонка фильтр
    /// <summary>
    /// Header and direction of the last sort, used by lvTags_Click to toggle direction on a
    /// repeated click.
    /// </summary>
    private GridViewColumnHeader _lastHeaderClicked;
    private ListSortDirection _lastDirection = ListSortDirection.Ascending;
    /// <summary>
    /// null means rows of every status pass the status filter.
    /// </summary>
    private TagStatus? statusFilter = null;

    /// <summary>
    /// List view of the current mode, reassigned by ChangeMode; counters, filters and reports all
    /// read from it.
    /// </summary>
    private ListView lv = null;
    private ServiceManager serviceManager = null;

    private object lastSelectedItem = null;

    #endregion

    #region Public fields

    public const string logPath = @"C:\labelArm.log";

    /// <summary>
    /// Current mode, set by cbMode_SelectionChanged and read by the worker threads and
    /// History.GetNewTag.
    /// </summary>
    public static AppStatus appStatus = AppStatus.Reading;
    public static ReaderLicense curReaderLicense = new ReaderLicense();

    public static NotifyMessage notifyMessage = new NotifyMessage();

    /// <summary>
    /// Holds the product list (Codes) and the chosen product text; bound to cmbGTIN in Marking
    /// mode.
    /// </summary>
    public static NotifyFields notifyFieldsGtin = new NotifyFields();

    /// <summary>
    /// Информация о продуктовых кодах для текущей организации
    /// </summary>
    public static List<GS1ItemRef> codes
    {
      // Returns the same list object the combo box shows, so codes.Clear() in UpdateCodes empties
      // the shown list as well.
      get { return notifyFieldsGtin.Codes; }
      set { notifyFieldsGtin.Codes = value; }
    }

    /// <summary>
    /// Index of the last chosen product in cmbGTIN; 0 when the choice is blank.
    /// </summary>
    public static int lastSelectedGtin = 0;
    private string curAssort = string.Empty;

    public static bool IsDemo = false;

    public static CommonConfiguration config = new CommonConfiguration();
    /// <summary>
    /// Product lists keyed by GS1 GLN; UpdateCodes copies the list for config.GS1GLN into codes.
    /// </summary>
    public static Dictionary<string, List<GS1ItemRef>> codesGS1ItemRef = new Dictionary<string, List<GS1ItemRef>>();
    /// <summary>
    /// Gate for PrepareTagsForReport: while false it returns null.
    /// </summary>
    internal static bool isReportStart = false;
    /// <summary>
    /// When true, reports include Sent tags in addition to Mark tags.
    /// </summary>
    internal static bool IsSentTagsToRep = false;

    #endregion

    #region Constructor

    public MainWindow()
    {
      this.InitializeComponent();
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Rebuilds codes: it is emptied, then, only if GS1GLN is set and known, the "all goods" entry
    /// with the default item number goes first followed by that GLN's products. An unknown GS1GLN
    /// leaves the list empty. Also records the organization's GLN when both values are set.
    /// </summary>
    private void UpdateCodes()
    {
      codes.Clear();
      if (!string.IsNullOrWhiteSpace(config.GS1GLN))
        if (codesGS1ItemRef.ContainsKey(config.GS1GLN))
        {
          codes.Add(new GS1ItemRef() { Name = "Все товары", Number = Constants.str_defaultItemRefNum });
          codes.AddRange(codesGS1ItemRef[config.GS1GLN]);
        }

      if (!string.IsNullOrWhiteSpace(config.Organization) && !string.IsNullOrWhiteSpace(config.GLN))
        orgGln.AddOrUpdate(config.Organization, config.GLN, (k, v) => config.GLN);
    }
    /// <summary>
    /// Mirrors the service state into RFID.Interactor.IsServerOnline. Going online replaces the
    /// banner only when it still shows the "service unavailable" text, so other messages are not
    /// overwritten; going offline shows an error and clears WinOptions.ReaderReadyDic.
    /// </summary>
    private void ServiceManager_StatusEvent(object sender, bool isRunning)
    {
      RFID.Interactor.IsServerOnline = isRunning;
      if (RFID.Interactor.IsServerOnline)
      {
        if (notifyMessage.Text.Equals("Служба RFID недоступна"))
        {
          notifyMessage.Text = "Служба RFID запущена";
          notifyMessage.Status = AlarmStatus.Information;
        }
      }
      else
      {
        notifyMessage.Text = "Служба RFID недоступна";
        notifyMessage.Status = AlarmStatus.Error;
        WinOptions.ReaderReadyDic.Clear();
      }
    }

    /// <summary>
    /// Подготовка меток для формирования отчета
    /// </summary>
    /// <returns></returns>
    private List<MessageTagData> PrepareTagsForReport()
    {
      // Returns null unless isReportStart is set or when the shown list is empty. Otherwise it
      // collects Mark tags (plus Sent tags when IsSentTagsToRep) from lv.Items, the view the list
      // shows, then keeps those of the current organization.
      if (isReportStart)
      {
        // The missing-organization message does not stop the method; the organization filter below
        // then compares against the empty value.
        if (string.IsNullOrWhiteSpace(config.Organization)) Message.Show("Не указан код организации");

        filteredData.Clear();
        if (lv.Items == null || lv.Items.Count == 0)
        {
          Message.Show(string.Format("{0}. {1}.", "Невозможно сформировать отчет", "Данные отсутствуют"));
          return null;
        }
        foreach (MessageTagData item in lv.Items)
        {
          if (IsSentTagsToRep)
          {
            if (item.Status == TagStatus.Mark || (item.status == TagStatus.Sent))
            {
              filteredData.Add(item);
            }
          }
          else
          {
            if (item.Status == TagStatus.Mark)
            {
              filteredData.Add(item);
            }
          }
        }
        // Example: three Mark rows, two with OrgNum equal to config.Organization, return a list of
        // two.
        return filteredData.Where(x => x.OrgNum.Equals(config.Organization)).ToList();
      }
      return null;
    }

    /// <summary>
    /// Does nothing unless the flag is true. Setting the index to -1 first makes the following
    /// assignment raise SelectionChanged even when the mode is unchanged, so
    /// cbMode_SelectionChanged and ChangeMode run again; then the first product is chosen.
    /// </summary>
    private void ReSelectMode(bool isSetAppStatus = false)
    {
      if (!isSetAppStatus) return;

      cbMode.SelectedIndex = -1;

      cbMode.SelectedIndex = (int)appStatus;
      cmbGTIN.SelectedIndex = 0;
    }

    /// <summary>
    /// Runs Common.PreStartCommands in a started task and awaits it; the result is true when no
    /// error text came back, and any error text is shown as an error message.
    /// </summary>
    private async Task<bool> PreStartReaderAsync()
    {
      Task<bool> task = new Task<bool>(() =>
        {
          string errMsg = Common.PreStartCommands();
          if (!string.IsNullOrWhiteSpace(errMsg)) Message.Show(errMsg, AlarmStatus.Error);
          return string.IsNullOrWhiteSpace(errMsg);
        });
      task.Start();

      return await task;
    }

    /// <summary>
    /// Clears isRun first so both worker loops leave their inner loop, drops the message queue so a
    /// drain pass ends, waits 200 ms before aborting the processing thread, then sends the
    /// stop-read command. Exceptions from the aborts are swallowed and the task returns true.
    /// </summary>
    private async Task<bool> StopModeAsync()
    {
      Task<bool> task = new Task<bool>(() =>
      {
        isRun = false;
        RFID.Interactor.msgQueue = null;
        try
        {
          if (WriteMsgQueueThread != null) WriteMsgQueueThread.Abort();
        }
        catch { }
        try
        {
          if (RFID.Interactor.msgQueue != null) RFID.Interactor.msgQueue = null;
          Thread.Sleep(200);
          if (ProcMsgQueueThread != null) ProcMsgQueueThread.Abort();
        }
        catch { }

        Common.StopReadCommand();

        return true;
      });
      task.Start();
      return await task;
    }

    /// <summary>
    /// Runs StartMode as an awaited task; the tuple carries success and the message to show.
    /// </summary>
    private async Task<Tuple<bool,string>> StartModeAsync()
    {
      Task<Tuple<bool, string>> task = new Task<Tuple<bool, string>>(StartMode);
      task.Start();
      return await task;
    }

    /// <summary>
    /// Clears the previous session's tags in both the dictionary and the UI list, checks the reader
    /// configuration, creates the queue and sets isRun. Marking mode needs an organization and a
    /// real product, derives curAssort and starts the writer thread; Reading mode aborts any
    /// writer. Then the processing thread starts and the read command is sent.
    /// </summary>
    private Tuple<bool, string> StartMode()
    {
      tags.Clear();
      this.Dispatcher.Invoke(new Action(() =>
      {
        obsTags.Clear();
      }));

      // This exact text is compared in btnModeOnOff_Checked to offer the settings window, so both
      // must stay identical.
      if (!RFID.Interactor.CheckRFIDConfig(config))
        return new Tuple<bool, string>(false, "Считыватель не настроен или недоступен. Открыть окно настроек?");

      RFID.Interactor.msgQueue = new ConcurrentQueue<ERFID.CommunicationClient.Interfaces.RFIDMessageTagData>();
      isRun = true;
      if (appStatus == AppStatus.Marking)
      {
        if (string.IsNullOrWhiteSpace(config.Organization))
        {
          Message.Show("Индивидуализация невозможна. Не указан код организации.", AlarmStatus.Error);
          return new Tuple<bool, string>(false, "Индивидуализация невозможна. Не указан код организации.");
        }
        if (string.IsNullOrWhiteSpace(notifyFieldsGtin.Text) || notifyFieldsGtin.Text.Equals("Все товары"))
        {
          Message.Show("Ошибка. Выберите товар из списка.");
          return new Tuple<bool, string>(false, "Ошибка. Выберите товар из списка.");
        }
        // GTIN code built from the chosen product text and codes; WriteMsgQueue passes it to the
        // license check and to RFID.Interactor.Write.
        curAssort = Constants.ToGTINCode(notifyFieldsGtin.Text, codes);
        WriteMsgQueueThread = new Thread(WriteMsgQueue) { IsBackground = true };
        WriteMsgQueueThread.Start();
      }
      else if (appStatus == AppStatus.Reading)
      {
        try
        {
          if (WriteMsgQueueThread != null) WriteMsgQueueThread.Abort();
        }
        catch { }
      }

      // The queue is replaced again, so anything queued before this point is dropped and
      // ProcMsgQueue starts on an empty queue.
      RFID.Interactor.msgQueue = new ConcurrentQueue<ERFID.CommunicationClient.Interfaces.RFIDMessageTagData>();
      ProcMsgQueueThread = new Thread(ProcMsgQueue) { IsBackground = true };
      ProcMsgQueueThread.Start();

      // The read command goes out only after the processing thread is running; a non-empty reply
      // is returned as the failure message.
      string errMsg = Common.StartReadCommand();
      if (!string.IsNullOrWhiteSpace(errMsg)) return new Tuple<bool, string>(false, errMsg);
      if (appStatus == AppStatus.Reading) return new Tuple<bool, string>(true, "Поднесите метки к антенне");
      return new Tuple<bool, string>(true, string.Format("Считыватель {0} запущен успешно", config.ReaderAddress));
    }

    /// <summary>
    /// async void wrapper that shows the wait bar around PreStartReaderAsync; the result is not
    /// used.
    /// </summary>
    private async void PreStartReader()
    {
      Common.WaitBar(this, true);
      await PreStartReaderAsync();
      Common.WaitBar(this, false);
      return;
    }

    /// <summary>
    /// Hides and unbinds the previous list, binds obsTags to the list for the current mode and
    /// refreshes the report choices. Marking mode binds cmbGTIN to notifyFieldsGtin and resets its
    /// filter and selection; other modes empty the list. Counters are recomputed at the end.
    /// </summary>
    private void ChangeMode()
    {
      if (lv != null)
      {
        lv.Visibility = Visibility.Collapsed;
        lv.DataContext = null;
      }

      lv = GetListView();

      if (lv != null)
      {
        lv.DataContext = obsTags;
        // Copies the window's own visibility, so the list shows only when the window does.
        lv.Visibility = this.Visibility;
      }

      SetReportTypeCMB();

      cmbGTIN.DataContext = null;

      if (appStatus == AppStatus.Marking)
      {
        if (lvTags != null) lvTags.Visibility = Visibility.Visible;
        if (lvTagsRead != null) lvTagsRead.Visibility = Visibility.Collapsed;
        cmbGTIN.DataContext = notifyFieldsGtin;
          // The -1 then 0 assignment forces SelectionChanged, which reloads the list for the first
          // product via cmbGTIN_SelectionChanged; it is repeated after the filter reset because
          // that reset also changes the selection.
          cmbGTIN.SelectedIndex = -1;
          cmbGTIN.SelectedIndex = 0;

          btnGtinSearch_Click(null, null);

          cmbGTIN.SelectedIndex = -1;
          cmbGTIN.SelectedIndex = 0;
      }
      else
      {
        if (lvTagsRead != null) lvTagsRead.Visibility = Visibility.Visible;
        if (lvTags != null) lvTags.Visibility = Visibility.Collapsed;
        // Passing null only clears obsTags, so Reading mode starts with an empty list.
        FillListView(null);
      }

      UpdateCounters();
    }

    /// <summary>
    /// Index 0 is always a placeholder that btnUploadNalog_Click ignores (it acts only on index 1
    /// or more); only Marking mode offers actual report types.
    /// </summary>
    private void SetReportTypeCMB()
    {
      if (cmbReportType == null) return;
      cmbReportType.DataContext = null;
      if (appStatus == AppStatus.Marking)
      {
        cmbReportType.DataContext = new List<string>()
        {
          "Выберите отчет",
          "Отчет маркировки (2.41)",
          "Отчет маркировки (3.0)",
        };
      }
      else if (appStatus == AppStatus.Reading)
      {
        cmbReportType.DataContext = new List<string>()
        {
          "Выберите отчет",
        };
      }
      else
      {
        cmbReportType.DataContext = new List<string>()
        {
          "Выберите отчет",
        };
      }
      cmbReportType.SelectedIndex = 0;
    }

    /// <summary>
    /// GTIN информация по продукту
    /// </summary>
    /// <returns></returns>
    private GS1ItemRef GetItemRef()
    {
      //string выбранный элемент из combobox, GTIN код загруженный системой
      if (codes == null) return null;
      // No product text gives null. The "all goods" entry gives an item carrying the default
      // number, which FillListViewOnSelected treats as no GTIN filter; other text is resolved
      // against codes by Constants.ToGS1ItemRef.
      if (string.IsNullOrWhiteSpace(notifyFieldsGtin.Text)) return null;
      if (notifyFieldsGtin.Text.Equals("Все товары")) return new GS1ItemRef() { Number = Constants.str_defaultItemRefNum };
      return Constants.ToGS1ItemRef(notifyFieldsGtin.Text, codes);
    }

    /// <summary>
    /// "All" at index 0 followed by each TagStatus description in enum order; with N enum values
    /// the list has N+1 entries. cmbStatusFilter_SelectionChanged turns the chosen text back into a
    /// status with ToTagStatus.
    /// </summary>
    private List<string> GetStatusFilterList()
    {
      List<string> list = new List<string>() { "Все" };
      var statusArray = Enum.GetValues(typeof(TagStatus));
      foreach (TagStatus item in statusArray)
      {
        list.Add(item.ToDescription());
      }
      return list;
    }

    /// <summary>
    /// Any mode other than Marking, Default included, uses lvTagsRead.
    /// </summary>
    private ListView GetListView()
    {
      switch (appStatus)
      {
        case AppStatus.Marking:
          return lvTags;
        case AppStatus.Reading:
          return lvTagsRead;
        default:
          break;
      }
      return lvTagsRead;
    }

    /// <summary>
    /// Counts rows of the current list (lv.Items, after filtering) and shows the total plus the
    /// Mark and Sent counts. Called every 500 ms by UpdateCountersProc and directly from UI
    /// handlers; every exception is swallowed.
    /// </summary>
    private void UpdateCounters()
    {
      try
      {
        if (!isWorking) return;

        int sentCount = 0;
        int markCount = 0;
        if (lv == null || lv.Items == null) return;
        // Copies the items into an array on the UI thread, which owns the collection, so counting
        // does not enumerate the live collection while the UI thread changes it. isWorking is
        // checked again so the count stops when the window closes.
        MessageTagData[] arr = null;
        this.Dispatcher.Invoke(new Action(() =>
        {
          arr = new MessageTagData[lv.Items.Count];
          lv.Items.CopyTo(arr, 0);
        }));
        // Example: five rows, two Mark and one Sent, show total 5, Mark 2, Sent 1; the total
        // counts every status.
        foreach (MessageTagData item in arr)
	      {
          if (!isWorking) return;
            if (item.Status == TagStatus.Mark) markCount++;
            if (item.Status == TagStatus.Sent) sentCount++;
	      }
        if (!isWorking) return;

        if (this.Dispatcher != null)
          this.Dispatcher.Invoke(new Action(() =>
          {
            tbCountAll.Text = (arr.Length).ToString();
            tbSentCount.Text = sentCount.ToString();
            tbMarhCount.Text = markCount.ToString();
          }));
      }
      catch { }
    }

    /// <summary>
    /// Loads stored tags through History.ReadHistoryTag; FillListViewOnSelected lists
    /// History.historyTags.
    /// </summary>
    private void LoadHistoryData()
    {
      History.ReadHistoryTag();
    }

    /// <summary>
    /// Refreshes counters about every 500 ms until isWorking turns false.
    /// </summary>
    private void UpdateCountersProc()
    {
      while (isWorking)
      {
        UpdateCounters();
        Thread.Sleep(500);
      }
    }

    /// <summary>
    /// Empties obsTags, then adds the collection newest first by Time; null or empty input leaves
    /// the list empty. Clearing and adding are two separate UI-thread calls.
    /// </summary>
    private void FillListView(IEnumerable<MessageTagData> collection)
    {
      this.Dispatcher.Invoke(new Action(() =>
      {
        obsTags.Clear();
      }));
      if (collection != null && collection.Count() > 0)
      {
        // The ordering is deferred and runs inside the Invoke below. Example: times 10:00 and
        // 10:05 put the 10:05 tag first.
        var list = collection.OrderByDescending(x => x.Time);
        this.Dispatcher.Invoke(new Action(() =>
        {
          foreach (var item in list)
          {
            obsTags.Add(item);
          }
        }));
      }
    }

    /// <summary>
    /// Outer loop lives while isWorking and idles 2 s between checks when no session runs; the
    /// inner loop drains the queue while isRun. A null queue means a wait of 50 ms, and exceptions
    /// during a pass are swallowed before the next pass.
    /// </summary>
    private void ProcMsgQueue()
    {
      while (isWorking)
      {
        while (isRun)
        {
          ERFID.CommunicationClient.Interfaces.RFIDMessageTagData _tag;
          int readMarkCount = 0;
          if (RFID.Interactor.msgQueue == null)
          {
            Thread.Sleep(50);
            continue;
          }
          try
          {
            // Caps one drain pass: the check runs before a tag is taken from the queue, so at most
            // 21 tags are handled before the outer loop sleeps 50 ms and starts a new pass over the
            // same queue.
            while (readMarkCount <= 20 && RFID.Interactor.msgQueue.TryDequeue(out _tag)) //ограничение 20 чтений
            {
              // Lets StopModeAsync end a pass between two tags, either by clearing isRun or by
              // dropping the queue.
              if (!isRun) break;
              if (RFID.Interactor.msgQueue == null) break;
              GetMessageHelper(_tag);
              readMarkCount++;
              // 20 ms pause after each tag, so a full pass of 21 tags takes at least 420 ms.
              Thread.Sleep(20);
            }
          }
          catch
          {
            Thread.Sleep(50);
            continue;
          }
          Thread.Sleep(50);
        }
        Thread.Sleep(2000);
      }
    }

    /// <summary>
    /// Ensures the tag has a TID, asking RFID.Interactor.GetTID (which may replace the tag) when
    /// the TID bank is missing or empty; tags still without a TID are ignored. A known TID updates
    /// the stored entry and moves its row to the top, while a new TID gets an entry from
    /// History.GetNewTag that is inserted at the top.
    /// </summary>
    private void GetMessageHelper(ERFID.CommunicationClient.Interfaces.RFIDMessageTagData tag)
    {
      if (tag.MemBankInfo == null || !tag.MemBankInfo.Any(x => x.MemBank == ERFID.CommunicationClient.Interfaces.MemBank.TID) || string.IsNullOrWhiteSpace(tag.MemBankInfo.Find(x => x.MemBank == ERFID.CommunicationClient.Interfaces.MemBank.TID).HEXData)) RFID.Interactor.GetTID(ref tag);

      if (!tag.MemBankInfo.Any(x => x.MemBank == ERFID.CommunicationClient.Interfaces.MemBank.TID)) return;
      string tid = tag.MemBankInfo.Find(x => x.MemBank == ERFID.CommunicationClient.Interfaces.MemBank.TID).HEXData;
      if (string.IsNullOrWhiteSpace(tid)) return;

      if (tags.ContainsKey(tid))
      {
        tags[tid].RfidTag = tag.RfidTag;
        // Only tags still in New get their Time refreshed; tags past New keep their earlier Time.
        if (tags[tid].Status == TagStatus.New) tags[tid].Time = DateTime.Now;
        this.Dispatcher.Invoke(new Action(() =>
        {
          if (obsTags.Any(x => x.TID.Equals(tid)))
          {
            MessageTagData tagTemp = obsTags.First(x => x.TID.Equals(tid));
            obsTags.First(x => x.TID.Equals(tid)).Status = tags[tid].Status;
            obsTags.First(x => x.TID.Equals(tid)).tag = tags[tid].tag;
            // Removing and reinserting at index 0 moves the most recently seen tag to the top of
            // the list.
            obsTags.Remove(tagTemp);
            obsTags.Insert(0, tagTemp);
            return;
          }
        }));
      }
      else
      {
        MessageTagData msg = History.GetNewTag(tag, appStatus, tid);

        tags.TryAdd(tid, msg);
        this.Dispatcher.Invoke(new Action(() =>
        {
          // The row inserted is the same object stored in `tags`, so later status changes by
          // WriteMsgQueue appear in the list.
          obsTags.Insert(0, tags[tid]); //обновить данные в UI
        }));
      }
    }

    /// <summary>
    /// Repeated passes over `tags` while a session runs. Each tag not yet in Mark, TryMark or Sent
    /// is set OnProcess, checked with License.Checker.IsGtinOwner for curAssort and config.GLN,
    /// then written. Success sets Mark, the new EPC from the write and the organization; failure
    /// sets TryMark, which later passes skip. A new MessageTagData built from the tag is saved to
    /// History and the list view is refreshed.
    /// </summary>
    private void WriteMsgQueue()
    {
      while (isWorking)
      {
        while (isRun)
        {
          Dictionary<string, MessageTagData> tempDictionary = new Dictionary<string, MessageTagData>();
          // Enumerating the concurrent dictionary while ProcMsgQueue adds entries does not throw;
          // entries added during a pass may be missed and are picked up by the next one.
          foreach (var item in tags)
          {
            if (!isRun) break;
            if (!isWorking) return;
            if (item.Value.Status != TagStatus.Mark && item.Value.Status != TagStatus.TryMark && item.Value.Status != TagStatus.Sent)
            {
              item.Value.Status = TagStatus.OnProcess;
              string ownerGroup = string.Empty;
              string innerRfidTag = item.Value.RfidTag;
              if (License.Checker.IsGtinOwner(curAssort, config.GLN, ref ownerGroup) && RFID.Interactor.Write(item.Key, item.Value, curAssort, ownerGroup, ref innerRfidTag))
              {
                item.Value.Status = TagStatus.Mark;
                item.Value.EPC = innerRfidTag;
                item.Value.OrgNum = config.Organization;
                item.Value.Update();
                if (string.IsNullOrWhiteSpace(item.Value.KIZ))
                {
                  // Dispatcher.Invoke waits for the modal card dialog, so writing pauses until the
                  // user closes it.
                  this.Dispatcher.Invoke(new Action<MessageTagData>(t =>
                  {
                    WinTagCard win = new WinTagCard(t);
                    win.DataContext = t;
                    win.ShowDialog();
                  }), DispatcherPriority.Normal, item.Value);
                }
                item.Value.Update();
              }
              else
              {
                item.Value.Status = TagStatus.TryMark;
                item.Value.Update();
              }
              MessageTagData temp = new MessageTagData(item.Value);
              History.historyTags.AddOrUpdate(item.Key, temp, (k, v) => temp);
              History.AddHistoryTag();
              if (!isWorking) return;
              this.Dispatcher.Invoke(new Action(() =>
              {
                // Refresh rebuilds the view so filter, sort and counters see the changed status.
                lv.Items.Refresh();
              }));
              Thread.Sleep(20);
            }
          }
          Thread.Sleep(50);
        }
        if (!isWorking) return;
        Thread.Sleep(2000);
      }
    }

    /// <summary>
    /// Returns the first GLN licensed for config.GLN that is a prefix of the given code, or null.
    /// Example: licensed "460123" and code "4601234567890" return "460123".
    /// </summary>
    private string GetOrganizationFromLicense(string curAssort)
    {
      string result = null;
      List<string> glns = new List<string>();
      if (License.Checker.IsValidUse(config.GLN, ref glns))
      {
        if (glns.Any(x => curAssort.StartsWith(x))) result = glns.First(x => curAssort.StartsWith(x));
      }
      return result;
    }

    /// <summary>
    /// список в зависимости от выбранного кода
    /// </summary>
    private void FillListViewOnSelected()
    {
      // Reads History.historyTags, not the session dictionary: no product gives an empty list,
      // "all goods" gives every stored tag, and otherwise only tags whose GTIN equals the item
      // number are kept (tags without a GTIN are skipped).
      IEnumerable<MessageTagData> _tags = null;
      var itemRef = GetItemRef();

      _tags = itemRef == null
          ? null
          : !itemRef.Number.Equals(Constants.str_defaultItemRefNum)
            ? History.historyTags.Values.Where(x => { if (x.GTIN == null) return false; return x.GTIN.Equals(itemRef.Number); }) //Фильтруется по оригинальному gtin
            : History.historyTags.Values;

      FillListView(_tags);
    }

    /// <summary>
    /// получение типа GTN отчета
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    private string GetRepType(string str)
    {
      // Returns the text unchanged, so the switch in btnUploadNalog_Click matches the displayed
      // report names.
      return str;
    }

    #region FilterMech

    private string GetStrFilter()
    {
      return tbStrFiler.Text;
    }

    /// <summary>
    /// Takes a fresh snapshot of the text filter and reassigns the view's predicate, which makes
    /// the view re-run it for every row with the new text and status filter.
    /// </summary>
    private void FilterRefreshEvents()
    {
      if (lv == null || lv.ItemsSource == null) return;
      strFilter = GetStrFilter();
      var view = CollectionViewSource.GetDefaultView(lv.ItemsSource);

      // Разбираемся с включением и выключением Фильтра
      view.Filter = null;
      view.Filter = FilterEntryItem;
    }

    /// <summary>
    /// The status filter is applied first, then a case-insensitive substring match on URN or
    /// Serial; empty text passes every row of the chosen status. Example: "ab12" matches a URN
    /// containing "AB12".
    /// </summary>
    private bool FilterEntryItem(Object obj)
    {
      if (!(obj is MessageTagData)) return false;
      var msg = obj as MessageTagData;

      if (statusFilter != null) if (msg.Status != statusFilter.Value) return false;

      if (string.IsNullOrEmpty(strFilter)) return true;
      if (msg.URN.ToLower().Contains(strFilter.ToLower())) return true;
      else if (msg.Serial.ToLower().Contains(strFilter.ToLower())) return true;
      else return false;
    }

    #endregion

    #region GtinFilter

    /// <summary>
    /// Static text used by GtinEntryItem; btnGtinSearch_Click sets it just before assigning the
    /// predicate and empties it right after.
    /// </summary>
    private static string gtinFilter = string.Empty;
    /// <summary>
    /// Reads the search box from cmbGTIN's template; an empty string when the template has none.
    /// </summary>
    private string GetStrGtinFilter()
    {
      var tb = cmbGTIN.Template.FindName("tbGtinFilter", cmbGTIN) as TextBox;
      if (tb != null) return tb.Text;
      return string.Empty;
    }

    /// <summary>
    /// Matches a product by its ToString text, case-insensitive; non-product items are always
    /// filtered out and empty filter text lets every product through.
    /// </summary>
    private bool GtinEntryItem(Object obj)
    {
      if (!(obj is GS1ItemRef)) return false;

      var str = obj.ToString();

      if (string.IsNullOrEmpty(gtinFilter)) return true;

      if (str.ToLower().Contains(gtinFilter.ToLower())) return true;

      return false;
    }

    #endregion

    /// <summary>
    /// On Yes, switches the reader off, selects the first mode, opens the reader settings, then
    /// reloads codes and history and reapplies the mode, the same steps as miReader_Click.
    /// </summary>
    private void StartWinOptions(string msg)
    {
      var dialogResult = MessageBox.Show(msg, "Маркировка RFID", MessageBoxButton.YesNo);
      if (dialogResult == MessageBoxResult.Yes)
      {
        // Setting IsChecked to false raises Unchecked, which stops a running session through
        // StopModeAsync.
        btnModeOnOff.IsChecked = false;
        cbMode.SelectedIndex = 0;
        WinOptions win = new WinOptions(config, OptionsMode.Reader);
        win.ShowDialog();
        UpdateEnableWindow();
        UpdateCodes();
        LoadHistoryData();
        ReSelectMode(true);
      }
    }

    private void TagCardShow(MessageTagData obj)
    {
      WinTagCard win = new WinTagCard(obj);
      win.DataContext = obj;
      win.ShowDialog();
    }

    /// <summary>
    /// Disables the whole grid in demo mode, and only then shows the warning.
    /// </summary>
    private void UpdateEnableWindow()
    {
      mainGrid.IsEnabled = !IsDemo;

      string demoCaption = IsDemo ? "Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме." : string.Empty;
      if (IsDemo) Message.Show(demoCaption, IsDemo ? AlarmStatus.Warning : AlarmStatus.Information);
    }

    /// <summary>
    /// Opens Documentation\Help.htm next to the assembly. CodeBase is a URI, so UriBuilder and
    /// UnescapeDataString turn it into a file path (for example %20 becomes a space); a missing
    /// file does nothing and launch errors are swallowed.
    /// </summary>
    private void OpenHelpLink()
    {
      string codeBase = Assembly.GetExecutingAssembly().CodeBase;
      UriBuilder uri = new UriBuilder(codeBase);
      string path = Uri.UnescapeDataString(uri.Path);
      path = System.IO.Path.GetDirectoryName(path);
      path = Path.Combine(path, "Documentation", "Help.htm");

      if (!System.IO.File.Exists(path)) return;

      try
      {
        System.Diagnostics.Process.Start(new ProcessStartInfo(path));
      }
      catch { }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Depth-first search for the first element with the given Name, applying each element's
    /// template first so templated children exist; null when nothing matches or the input is empty.
    /// </summary>
    public static DependencyObject FindChild(DependencyObject parent, string name)
    {
      if (parent == null || String.IsNullOrEmpty(name))
        return null;

      if (parent is FrameworkElement && (parent as FrameworkElement).Name == name)
        return parent;

      DependencyObject obj = null;
      if (parent is FrameworkElement)
        (parent as FrameworkElement).ApplyTemplate();

      int childCount = VisualTreeHelper.GetChildrenCount(parent);

      for (int i = 0; i < childCount; i++)
      {
        var child = VisualTreeHelper.GetChild(parent, i);
        obj = FindChild(child, name);
        if (obj != null)
          break;
      }
      return obj;
    }

    /// <summary>
    /// Depth-first search that matches only a TextBox of type T whose Tag is "filterTB"; elements
    /// of any other kind are never returned.
    /// </summary>
    public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
      if (parent == null) return null;

      if (parent is T)
        if (parent is TextBox)
          if ("filterTB".Equals((parent as TextBox).Tag))
            return parent as T;

      DependencyObject obj = null;
      if (parent is FrameworkElement)
        (parent as FrameworkElement).ApplyTemplate();

      int childCount = VisualTreeHelper.GetChildrenCount(parent);

      for (int i = 0; i < childCount; i++)
      {
        var child = VisualTreeHelper.GetChild(parent, i);
        if (child is T)
          if (child is TextBox)
            if ("filterTB".Equals((child as TextBox).Tag))
              return child as T;
        obj = FindChild<T>(child);
        if (obj != null)
          break;
      }
      return obj as T;
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Loads codes and history, sets isWorking, starts the counter thread, watches the RFID
    /// service, prepares the reader outside demo mode, then reapplies the XAML-chosen mode; any
    /// exception is shown in a message box.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        UpdateCodes();
        tbInfo.DataContext = notifyMessage;
        btnUploadNalog.DataContext = this;

        LoadHistoryData();

        // Must be set before the counter thread starts, since UpdateCountersProc loops only while
        // it is true.
        isWorking = true;

        cmbStatusFilter.ItemsSource = GetStatusFilterList();
        cmbStatusFilter.SelectedIndex = 0;

        UpdateCountersThread = new Thread(UpdateCountersProc) { IsBackground = true };
        UpdateCountersThread.Start();

        serviceManager = new ServiceManager();
        serviceManager.StatusEvent += this.ServiceManager_StatusEvent;
        RFID.Interactor.IsLocal = Common.GetIsLocal();
        if (RFID.Interactor.IsLocal) serviceManager.StartCheck();
        if (!IsDemo)
        {
          // PreStartReader is async void and not awaited, so StopReadCommand runs once it reaches
          // its first await rather than after the pre-start commands finish.
          PreStartReader();
          Common.StopReadCommand();
        }

        UpdateEnableWindow();
        // The mode chosen in XAML was applied before the lists existed, so it is applied again.
        ReSelectMode(true);
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Маркировка RFID");
      }
    }

    /// <summary>
    /// Clears both flags first so the worker loops exit, stops reading and removes the reader when
    /// the service is online and an address is set, closes the client, then aborts the worker
    /// threads.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      isRun = false;
      isWorking = false;

      if (RFID.Interactor.client == null) return;

      if (RFID.Interactor.IsServerOnline)
        if (!string.IsNullOrWhiteSpace(config.ReaderAddress))
        {
          Common.StopReadCommand();
          Common.DeleteReader(config.ReaderAddress);
        }

      RFID.Interactor.client.UnSubscribe();
      RFID.Interactor.client.Close();

      try
      {
        if (UpdateCountersThread != null)
          UpdateCountersThread.Abort();
      }
      catch
      {
      }

      try
      {
        if (WriteMsgQueueThread != null)
          WriteMsgQueueThread.Abort();
      }
      catch
      {
      }

      try
      {
        if (RFID.Interactor.msgQueue != null) RFID.Interactor.msgQueue = null;
        Thread.Sleep(200);
        if (ProcMsgQueueThread != null) ProcMsgQueueThread.Abort();
      }
      catch { }
    }

    /// <summary>
    /// The selected index maps to AppStatus by numeric value; index -1 (set by ReSelectMode)
    /// matches none and keeps the current mode, but ChangeMode still runs. Outside demo mode the
    /// product combo is then reset to its first item.
    /// </summary>
    private void cbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (cbMode.SelectedIndex == (int)AppStatus.Default) appStatus = AppStatus.Default;
      else if (cbMode.SelectedIndex == (int)AppStatus.Marking)
      {
        appStatus = AppStatus.Marking;
      }
      else if (cbMode.SelectedIndex == (int)AppStatus.Reading) appStatus = AppStatus.Reading;

      ChangeMode();
      if (cmbGTIN != null && cmbGTIN.Items != null && cmbGTIN.Items.Count > 0)
      {
        if (!IsDemo)
        {
          cmbGTIN.SelectedIndex = -1;
          cmbGTIN.SelectedIndex = 0;
          cmbGTIN.Items.MoveCurrentToPosition(0);
        }

      }
    }

    private void btnFilter_Click(object sender, RoutedEventArgs e)
    {
      FilterRefreshEvents();
      UpdateCounters();
    }

    /// <summary>
    /// A repeat click on the same header flips the direction and a new header starts ascending; for
    /// example, two clicks on one column sort ascending then descending.
    /// </summary>
    private void lvTags_Click(object sender, RoutedEventArgs e)
    {
      GridViewColumnHeader column = (e.OriginalSource as GridViewColumnHeader);
      if (column == null || column.Column == null) return;
      ListSortDirection direction = ListSortDirection.Ascending;
      if (Object.Equals(column, _lastHeaderClicked))
      {
        direction = (_lastDirection == ListSortDirection.Ascending) ?
                                    ListSortDirection.Descending : ListSortDirection.Ascending;
      }
      ListView lv = (ListView)sender;
      // Sorting uses the column's DisplayMemberBinding path. Template columns have no binding, so
      // a click on their header sorts nothing.
      Binding b = (Binding)column.Column.DisplayMemberBinding;
      // Sorting uses the column's DisplayMemberBinding path, so template columns without a binding
      // do not sort.
      if (b == null) return;
      Common.Sort(lv, b.Path.Path, direction);
      _lastHeaderClicked = column;
      _lastDirection = direction;
    }

    private void cmbStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The chosen text becomes statusFilter through ToTagStatus; FilterEntryItem treats null as
      // no status filter.
      string str = cmbStatusFilter.SelectedValue.ToString();
      statusFilter = str.ToTagStatus();
      FilterRefreshEvents();
      UpdateCounters();
    }

    /// <summary>
    /// Applies the template search text as the combo's view filter and selects the first remaining
    /// product; errors are swallowed.
    /// </summary>
    private void btnGtinSearch_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (cmbGTIN.ItemsSource == null) return;
        gtinFilter = GetStrGtinFilter();
        var view = CollectionViewSource.GetDefaultView(cmbGTIN.ItemsSource);

        // Разбираемся с включением и выключением Фильтра
        view.Filter = null;
        view.Filter = GtinEntryItem;

        // From here on any re-run of the combo's filter sees empty text and lets every product
        // through.
        gtinFilter = string.Empty;
        cmbGTIN.SelectedIndex = -1;
        cmbGTIN.SelectedIndex = 0;
      }
      catch { }
    }

    /// <summary>
    /// Index 0 is the placeholder and does nothing. Each report type first shows its modal setup
    /// window, then passes the prepared tags (possibly null) to the matching writer; only a
    /// successful write refreshes the filter and counters and reports success.
    /// </summary>
    private void btnUploadNalog_Click(object sender, RoutedEventArgs e)
    {
      if (cmbReportType == null)
      {
        Message.Show("Невозможно сформировать отчет");
        return;
      }
      if (cmbReportType.SelectedIndex < 1) return;
      if (string.IsNullOrWhiteSpace(cmbReportType.SelectedValue.ToString()))
      {
        Message.Show("Невозможно сформировать отчет");
      }
      else
      {
        bool isWrited = false;
        switch (GetRepType(cmbReportType.SelectedValue.ToString()))
        {
          case "Отчет маркировки (2.41)":
            WinGLNReport win = new WinGLNReport();
            win.ShowDialog();
            isWrited = LabelArm.Sender.KIZ2.UnloadNalogFile(PrepareTagsForReport());
            break;
          case "Отчет маркировки (2.40)":
            break;
          case "Отчет маркировки (3.0)":
            WinINNReport win2 = new WinINNReport();
            win2.ShowDialog();
            isWrited = LabelArm.Sender.KIZ3.UnloadNalogFile(PrepareTagsForReport());
            break;
          default:
            return;
        }
        if (isWrited)
        {
          FilterRefreshEvents();
          UpdateCounters();
          Message.Show("Отчет сохранен успешно");
        }
      }
    }

    private void Rectangle_MouseEnter(object sender, MouseEventArgs e)
    {
      // Size cursor while the pointer is over the splitter rectangle; the leave handler restores
      // the arrow.
      Mouse.OverrideCursor = Cursors.SizeWE;
    }

    private void Rectangle_MouseLeave(object sender, MouseEventArgs e)
    {
      Mouse.OverrideCursor = Cursors.Arrow;
    }

    /// <summary>
    /// In Marking mode a new product switches the reader off, so writing never continues with the
    /// previous GTIN, and records the choice. Outside demo mode the list is then reloaded from
    /// history for that product.
    /// </summary>
    private void cmbGTIN_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (appStatus == AppStatus.Marking)
      {
        if (e != null && e.AddedItems != null && e.AddedItems.Count != 0)
        {
          if (btnModeOnOff.IsChecked.HasValue && btnModeOnOff.IsChecked.Value) btnModeOnOff.IsChecked = false;

          string selected = e.AddedItems[0].ToString();
          if (string.IsNullOrWhiteSpace(selected)) { lastSelectedGtin = 0; lastSelectedItem = null; }
          else
          {
            lastSelectedGtin = cmbGTIN.Items.IndexOf(selected);
            lastSelectedItem = e.AddedItems[0];
          }
        }
      }

      if (!IsDemo)
      {
        FillListViewOnSelected();
      }

    }

    /// <summary>
    /// On failure the button is unchecked (raising Unchecked and StopModeAsync), and only the
    /// unconfigured-reader message offers the settings window; on success the start message is
    /// shown.
    /// </summary>
    private async void btnModeOnOff_Checked(object sender, RoutedEventArgs e)
    {
      Common.WaitBar(this, true);
      Tuple<bool, string> tpl = await StartModeAsync();
      if (!tpl.Item1)
      {
        (sender as ToggleButton).IsChecked = false;
        if (tpl.Item2.Equals("Считыватель не настроен или недоступен. Открыть окно настроек?")) StartWinOptions("Считыватель не настроен или недоступен. Открыть окно настроек?");
      }
      else
        Message.Show(tpl.Item2);
      Common.WaitBar(this, false);

    }

    /// <summary>
    /// Stops the session; a false result would uncheck the button and offer the reader settings.
    /// </summary>
    private async void btnModeOnOff_Unchecked(object sender, RoutedEventArgs e)
    {
      Common.WaitBar(this, true);
      bool b = await StopModeAsync();
      if (!b)
      {
        (sender as ToggleButton).IsChecked = false;
        StartWinOptions("Считыватель не настроен или недоступен. Открыть окно настроек?");
      }
      Common.WaitBar(this, false);
      return;
    }

    /// <summary>
    /// Double-clicking a row opens its tag card.
    /// </summary>
    private void listViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ListViewItem item = sender as ListViewItem;
      if (!(item.Content is MessageTagData)) return;
      MessageTagData obj = (MessageTagData)item.Content;
      TagCardShow(obj);
    }

    private void miExit_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

    /// <summary>
    /// Switches the reader off, opens organization settings and reloads codes and history. The
    /// report button's DataContext is restored only when an organization is set, leaving its
    /// bindings without a source otherwise.
    /// </summary>
    private void mioptions_Click(object sender, RoutedEventArgs e)
    {
      btnModeOnOff.IsChecked = false;

      WinOptions win = new WinOptions(config, OptionsMode.Organization);
      win.ShowDialog();
      btnUploadNalog.DataContext = null;
      UpdateEnableWindow();
      UpdateCodes();
      LoadHistoryData();
      ReSelectMode(true);
      if (string.IsNullOrWhiteSpace(config.Organization)) return;
      btnUploadNalog.DataContext = this;
    }

    private void miDealers_Click(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Locates the row that holds the clicked button and opens the card for its tag.
    /// </summary>
    private void btnCardTemplate_Click(object sender, RoutedEventArgs e)
    {
      var button = sender as Button;
      ListViewItem item = button.FindParent<ListViewItem>();
      if (!(item.Content is MessageTagData)) return;
      MessageTagData obj = (MessageTagData)item.Content;
      TagCardShow(obj);
    }

    private void miReader_Click(object sender, RoutedEventArgs e)
    {
      btnModeOnOff.IsChecked = false;

      WinOptions win = new WinOptions(config, OptionsMode.Reader);
      win.ShowDialog();
      UpdateEnableWindow();
      UpdateCodes();
      LoadHistoryData();
      ReSelectMode(true);
    }

    private void miHelp_Click(object sender, RoutedEventArgs e)
    {
      OpenHelpLink();
    }

    #endregion

    /// <summary>
    /// Focuses the search box on hover so typing goes to the product filter.
    /// </summary>
    private void tbGtinFilter_MouseEnter(object sender, MouseEventArgs e)
    {
      if (sender is TextBox)
      {
        (sender as TextBox).Focus();
      }
    }

    /// <summary>
    /// The checkbox Tag picks the product type, stored as the enum's numeric text; any other Tag
    /// leaves ProductType as it was, but the tag is still saved to History.
    /// </summary>
    private void chbxCustomStatus_Checked(object sender, RoutedEventArgs e)
    {
      if (sender == null) return;
      if (!(sender is CheckBox)) return;
      CheckBox c = sender as CheckBox;
      MessageTagData msg = c.DataContext as MessageTagData;
      if (msg == null) return;

      string tag = c.Tag.ToString();
      if (tag.Equals("Commisia"))
      {
        msg.ProductType = ((int)ProductTypes.Commisia).ToString();
      }
      else if (tag.Equals("Vozvrat"))
      {
        msg.ProductType = ((int)ProductTypes.Vozvrat).ToString();
      }
      History.historyTags.AddOrUpdate(msg.TID, msg, (k, v) => msg);
      History.AddHistoryTag();
    }
    /// <summary>
    /// Clears the product type and saves the tag to History.
    /// </summary>
    private void chbxCustomStatus_UChecked(object sender, RoutedEventArgs e)
    {
      if (sender == null) return;
      if (!(sender is CheckBox)) return;
      CheckBox c = sender as CheckBox;
      MessageTagData msg = c.DataContext as MessageTagData;
      if (msg == null) return;

      msg.ProductType = string.Empty;
      History.historyTags.AddOrUpdate(msg.TID, msg, (k, v) => msg);
      History.AddHistoryTag();
    }
  }
}
