/*
 * Runs a two-step QA activity that checks fusion registration between two input images. Step 0
 * collects the two inputs, refreshes the panel, asks the reconstruction server for its storage
 * directory and starts reconstruction through FusionRegistProcessUnit. Step 1 calculates and shows
 * the QC result. Bus replies are matched back to this activity by a per-instance client ID, and
 * panel commands can reload SPECT or CT input or rerun the calculation.
 */
using NovelBusInterface;
using NovelGeneralActivity;
using NovelImageObjectNS;
using NovelProtocolInterface;
using System;

namespace NovelQAFusionRegistActivityNS
{
    public class NovelQAFusionRegistActivity : NovelGeneralActivity.NovelGeneralActivity
    {
        /// <summary>
        /// Shared so that every activity draws from one sequence when building its client ID.
        /// </summary>
        private static readonly Random m_random = new Random();

        internal class ActivityCommandDefine
        {
            public const string AppendSpectImg_Command = "AppendSpectImg";
            public const string AppendCTImg_Command = "AppendCTImg";
            public const string UpdateImage = @"Update_Image";
            public const string UpdateQCResult = @"Update_QCResult";
            public const string UpdateRegistCorr = @"Update_RegistCorr";
            public const string ReCalc_Command = "ReCalc";
        }

        #region Property
        public override string ActivityName => "NovelQAFusionRegistActivity";
        #endregion

        #region Members

        private FusionRegistProcessUnit m_fusionRegistUnit = new FusionRegistProcessUnit();
        public FusionRegistProcessUnit FusionRegistUnit => m_fusionRegistUnit;

        private System.Collections.Generic.List<NovelInstance>
            m_oriImageInstList = new System.Collections.Generic.List<NovelInstance>();
        public System.Collections.Generic.List<NovelInstance> OriImageInstList => m_oriImageInstList;

        /// <summary>
        /// Client ID made of Client_, a millisecond timestamp and a random integer. It is sent as
        /// the query payload and compared with QuerierID, so replies to other clients' queries are
        /// ignored.
        /// </summary>
        private readonly string m_strUID = @"Client_" + DateTime.Now.ToString(@"yyyyMMddHHmmssfff") + string.Format(@"_{0:D}", m_random.Next());
        public string ClientID => m_strUID;
        #endregion

        #region Constructor
        /// <summary>
        /// Registers the two steps that DataProcessingStep switches on: index 0 for LoadImage and
        /// index 1 for Calc.
        /// </summary>
        public NovelQAFusionRegistActivity()
        {
            _activityProcessingStep.Add(new ActivityProcessingStep("LoadImage"));
            _activityProcessingStep.Add(new ActivityProcessingStep("Calc"));
        }
        #endregion

        #region Novel Activity Method Implementations
        /// <summary>
        /// Creates the panel, and links it and the processing unit to this activity, only when the
        /// base initialisation returns 0.
        /// </summary>
        public override int Init()
        {
            int initResult = base.Init();

            if (initResult == 0)
            {
                _ActivityDisplayWidget = new FusionRegistPanel();
                _ActivityDisplayWidget.Activity = this;
                m_fusionRegistUnit.Activity = this;
            }

            return initResult;
        }
        public override void Uninit()
        {
            base.Uninit();
            this.FusionRegistUnit.UnLoadFusionRegistProcessUnit();
        }
        /// <summary>
        /// Step 0 does nothing unless exactly two inputs are connected. The instance list is filled
        /// only while its count differs from the input count, so rerunning the step does not append
        /// again. The two Suspend calls line up with the two bus replies handled in
        /// OnReceiveBusMessage, the engine directory and the reconstruction result, and each reply
        /// calls ContinueByActivity.
        /// </summary>
        protected override int DataProcessingStep()
        {
            switch (this._currentProcessingStepIndex)
            {
                case 0:
                    if (2 != this.Inputers.Count) break;

                    if (m_oriImageInstList.Count != this.Inputers.Count)
                    {
                        for (int i = 0; i < this.Inputers.Count; i++)
                        {
                            NovelInstance inst = this.Inputers[i].DataSource.DataBody as NovelInstance;
                            m_oriImageInstList.Add(inst);
                        }
                    }

                    OnCustomPanelCommand(ActivityCommandDefine.UpdateImage, null);

                    GetReconDir();
                    Suspend();
                    m_fusionRegistUnit.DoRecon();
                    Suspend();

                    break;
                case 1:
                    // Reached after reconstruction has completed; ReCalc also restarts here.
                    m_fusionRegistUnit.Calculate();
                    OnCustomPanelCommand(ActivityCommandDefine.UpdateQCResult, null);
                    break;
            }

            return base.DataProcessingStep();
        }

        #endregion

        /// <summary>
        /// ReCalc restarts step 1, the two append commands open file dialogs, and any other ID is
        /// passed to the panel's UpdatePanel. Every command then goes to the base handler as well.
        /// </summary>
        public override int OnCustomPanelCommand(string strCommandID, object value)
        {
            if (strCommandID == ActivityCommandDefine.ReCalc_Command)
            {
                this.RestartStep(1);
            }
            else if (strCommandID == ActivityCommandDefine.AppendSpectImg_Command)
            {
                OpenSpectImgDialog();
            }
            else if (strCommandID == ActivityCommandDefine.AppendCTImg_Command)
            {

                OpenCTImgDialog();
            }
            else
            {
                this.ActivityDisplayWidget.UpdatePanel(strCommandID);
            }
            return base.OnCustomPanelCommand(strCommandID, value);
        }

        /// <summary>
        /// Lets the user pick several files, opens each as DICOM and gathers the resulting
        /// instances; only the first one becomes the CT input. Cancelling, or opening nothing,
        /// leaves the input unchanged.
        /// </summary>
        private void OpenCTImgDialog()
        {
            #region CT检验
            Microsoft.Win32.OpenFileDialog browseDialog = new Microsoft.Win32.OpenFileDialog();
            browseDialog.Multiselect = true;
            var dialogResult = browseDialog.ShowDialog();
            if (dialogResult == true)
            {
                System.Collections.Generic.List<NovelInstance> dicomInstances = new System.Collections.Generic.List<NovelInstance>();
                System.Collections.Generic.List<NovelInstance> ctInstances = new System.Collections.Generic.List<NovelInstance>();
                foreach (var attFileName in browseDialog.FileNames)
                {
                    NovelStudyTree.Instance().OpenDicomFile(attFileName, ref dicomInstances);
                    ctInstances.AddRange(dicomInstances.ToArray());
                }
                if (0 != ctInstances.Count)
                {
                    m_fusionRegistUnit.SetInputCTData(ctInstances[0]);
                }
            }
            #endregion
        }

        /// <summary>
        /// Single-file variant for SPECT; the first opened instance becomes the SPECT input.
        /// </summary>
        private void OpenSpectImgDialog()
        {
            #region SPECT检验
            Microsoft.Win32.OpenFileDialog browseDialog_Spect = new Microsoft.Win32.OpenFileDialog();
            browseDialog_Spect.Multiselect = false;
            var dialogResult_Spect = browseDialog_Spect.ShowDialog();
            if (dialogResult_Spect == true)
            {
                System.Collections.Generic.List<NovelInstance> spectInstances = new System.Collections.Generic.List<NovelInstance>();
                foreach (var attFileName in browseDialog_Spect.FileNames)
                {
                    NovelStudyTree.Instance().OpenDicomFile(attFileName, ref spectInstances);
                }
                if (0 != spectInstances.Count)
                {
                    m_fusionRegistUnit.SetInputSpectData(spectInstances[0]);
                }
            }
            #endregion
        }

        /// <summary>
        /// Engine info replies are accepted only when their QuerierID equals this client ID; they
        /// supply the directory for partial reconstruction and then resume the activity. Result
        /// events hand the result to the processing unit and resume the activity. PH and MPH
        /// variants are handled the same way.
        /// </summary>
        public override void OnReceiveBusMessage(string messageID, BusMessage message)
        {
            if (messageID == @"ReconServer_PH_Query_ReconEngineInfo_Event" || 
                messageID == @"ReconServer_MPH_Query_ReconEngineInfo_Event")
            {
                ReconEngineInfo reconEngine = ReconEngineInfo.Parser.ParseFrom(message.pData);

                if(reconEngine?.QuerierID == m_strUID)
                {
                    m_fusionRegistUnit.m_strPartialReconPath = reconEngine.Dir4Storage;
                    this.ContinueByActivity(this);
                }
            }
            else if (messageID == @"ReconServer_PH_ReconResult_Event" ||
                messageID== @"ReconServer_MPH_ReconResult_Event")
            {
                ReconResult_Proto reconResult = ReconResult_Proto.Parser.ParseFrom(message.pData);
                m_fusionRegistUnit.ReconComplete(reconResult);
                this.ContinueByActivity(this);
            }
        }

        /// <summary>
        /// Chooses the MPH or PH server messages depending on whether the processing unit has MPH
        /// input. The client ID is sent as ASCII bytes so the reply can be matched in
        /// OnReceiveBusMessage.
        /// </summary>
        public void GetReconDir()
        {
            BusMessage getRecon = new BusMessage();

            if (m_fusionRegistUnit.IsMPHIn())
            {
                getRecon.sMessageID = "ReconServer_MPH_Query_ReconEngineInfo_Command";
                getRecon.sSourceNodeName = "NovleQARegistrationMPH";
                getRecon.sFromNodeName = "MPHReconServer";
            }
            else
            {
                getRecon.sMessageID = "ReconServer_PH_Query_ReconEngineInfo_Command";
                getRecon.sSourceNodeName = "NovleQARegistrationPH";
                getRecon.sFromNodeName = "PHReconServer";
            }
            getRecon.pData = System.Text.Encoding.ASCII.GetBytes(m_strUID);
            getRecon.nDataLen = getRecon.pData.Length;

            this.ActivityNotify.OnSendBusMessage(getRecon.sMessageID, getRecon, this);
        }

    }
}
