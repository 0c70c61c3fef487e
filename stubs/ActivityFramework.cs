// Stand-in for the workflow platform's activity framework (NovelProtocolInterface, NovelGeneralCreatorNS,
// NovelBusInterface, NovelGeneralActivity): the interfaces the host uses to load, show and message an
// activity, and the activity base class that runs its processing steps.
using System.Collections.Generic;
using System.Threading;
using NovelBusInterface;
using NovelProtocolInterface;

namespace NovelProtocolInterface
{
    public interface INovelActivity
    {
        INovelActivityNotify ActivityNotify { get; }
    }

    /// <summary>The platform bus as an activity sees it.</summary>
    public interface INovelActivityNotify
    {
        void OnSendBusMessage(string messageID, BusMessage message, INovelActivity sender);
    }

    public interface INovelActivityDisplayWidget
    {
        INovelActivity Activity { get; set; }
        string Title { get; set; }
        void Show(bool bShow);
        void UpdatePanel(string updateContent = "");
    }
}

namespace NovelGeneralCreatorNS
{
    public interface INovelGeneralCreator
    {
        string[] GFClassList { get; set; }
        object CreateObject(string strClassName);
    }
}

namespace NovelBusInterface
{
    public class BusMessage
    {
        public string sMessageID;
        public string sSourceNodeName;
        public string sFromNodeName;
        public byte[] pData;
        public int nDataLen;
    }
}

namespace NovelGeneralActivity
{
    public class ActivityProcessingStep
    {
        public ActivityProcessingStep(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>The data an input connection carries.</summary>
    public class ActivityDataSource
    {
        public object DataBody { get; set; }
    }

    /// <summary>One connected input of an activity.</summary>
    public class ActivityInputer
    {
        public ActivityDataSource DataSource { get; set; } = new ActivityDataSource();
    }

    public class NovelGeneralActivity : INovelActivity
    {
        protected List<ActivityProcessingStep> _activityProcessingStep = new List<ActivityProcessingStep>();
        protected int _currentProcessingStepIndex = 0;
        protected INovelActivityDisplayWidget _ActivityDisplayWidget = null;

        // Counts continues, so one that arrives before the matching Suspend is not lost.
        private readonly SemaphoreSlim m_continueSignal = new SemaphoreSlim(0);

        public INovelActivityDisplayWidget ActivityDisplayWidget => _ActivityDisplayWidget;

        /// <summary>The connected inputs, filled by the host.</summary>
        public List<ActivityInputer> Inputers { get; } = new List<ActivityInputer>();

        /// <summary>The bus, set by the host.</summary>
        public INovelActivityNotify ActivityNotify { get; set; }

        public virtual string ActivityName => GetType().Name;

        public virtual int Init()
        {
            return 0;
        }

        public virtual void Uninit()
        {
        }

        public virtual int OnCustomPanelCommand(string strCommandID, object value)
        {
            return 0;
        }

        public virtual void OnReceiveBusMessage(string messageID, BusMessage message)
        {
        }

        public void Start()
        {
            RestartStep(0);
        }

        /// <summary>Runs the steps from step n on a background thread until the last one is done.</summary>
        public void RestartStep(int n)
        {
            _currentProcessingStepIndex = n;
            Thread stepThread = new Thread(() =>
            {
                while (_currentProcessingStepIndex < _activityProcessingStep.Count)
                {
                    DataProcessingStep();
                }
            });
            stepThread.IsBackground = true;
            stepThread.Start();
        }

        protected virtual int DataProcessingStep()
        {
            _currentProcessingStepIndex++;
            return 0;
        }

        /// <summary>Blocks the running step until ContinueByActivity is called.</summary>
        public void Suspend()
        {
            m_continueSignal.Wait();
        }

        public void ContinueByActivity(INovelActivity activity)
        {
            m_continueSignal.Release();
        }
    }
}
