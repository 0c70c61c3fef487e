// Stand-in for the platform bus and the PH and MPH reconstruction servers behind it. The host makes the bus
// with the activity it answers; commands go to the recon server, and its replies reach the activity's
// OnReceiveBusMessage from another thread, as the platform delivers them.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Google.Protobuf;
using NovelMedicalPlatformConfigNS;
using NovelProtocolInterface;
using NovelSettings_ININS;

namespace NovelBusInterface
{
    public class ReconServerBus : INovelActivityNotify
    {
        private readonly NovelGeneralActivity.NovelGeneralActivity m_activity;
        private readonly ReconServer m_reconServer = new ReconServer();

        public ReconServerBus(NovelGeneralActivity.NovelGeneralActivity activity)
        {
            m_activity = activity;
        }

        public void OnSendBusMessage(string messageID, BusMessage message, INovelActivity sender)
        {
            Task.Run(() =>
            {
                BusMessage reply = m_reconServer.Handle(messageID, message);
                if (reply != null)
                {
                    m_activity.OnReceiveBusMessage(reply.sMessageID, reply);
                }
            });
        }
    }

    /// <summary>
    /// Answers the recon engine query with a storage folder under the configured share (one for PH, one for
    /// MPH), and a recon request with an unfiltered backprojection of the projections the client wrote there.
    /// </summary>
    public class ReconServer
    {
        /// <summary>The reply to a ReconServer_PH_* or ReconServer_MPH_* command, or null for any other message.</summary>
        public BusMessage Handle(string messageID, BusMessage message)
        {
            bool bMPH = messageID.StartsWith("ReconServer_MPH_");
            string prefix = bMPH ? "ReconServer_MPH_" : "ReconServer_PH_";
            string storage = bMPH ? "MPHRecon" : "PHRecon";
            string share = NovelSettings_INI.ToLocalPath(NovelMedicalPlatformConfig.Instance().GetConfigValue("SystemConfig\\ShareDirection\\Localpath"));
            string folder = Path.Combine(share, storage);

            if (messageID == prefix + "Query_ReconEngineInfo_Command")
            {
                Directory.CreateDirectory(folder);
                ReconEngineInfo info = new ReconEngineInfo { QuerierID = Encoding.ASCII.GetString(message.pData, 0, message.nDataLen), Dir4Storage = storage };
                return Reply(prefix + "Query_ReconEngineInfo_Event", info);
            }
            if (messageID == prefix + "StartRecon_Command")
            {
                ReconResult_Proto result;
                if (bMPH)
                {
                    // MPH requests carry no orbit: the views are taken as one full circle from 0 degrees.
                    MPHReconParam_Proto_Ex request = MPHReconParam_Proto_Ex.Parser.ParseFrom(message.pData, 0, message.nDataLen);
                    result = Reconstruct(folder, request.ReconID, request.ReconParam.ProjectionFileName, request.FilterParam,
                                         request.ReconParam.NView, 360.0, 0.0);
                }
                else
                {
                    TomoReconParam_Proto_Ex request = TomoReconParam_Proto_Ex.Parser.ParseFrom(message.pData, 0, message.nDataLen);
                    result = request.ReconType == "FBP"
                        ? Reconstruct(folder, request.ReconID, request.FilterParam.StrOrigFileName, request.FilterParam, request.FBPParam.NNumOfPrjViews,
                                      request.FBPParam.NAngleRangeOfSimpleOrbit, request.FBPParam.NStartAngleOfSimpleOrbit)
                        : Reconstruct(folder, request.ReconID, request.OSEMParam.StrProjectionFileName, request.FilterParam, request.OSEMParam.NNumOfPrjViews,
                                      request.OSEMParam.FAngleRangeOfSimpleOrbit, request.OSEMParam.FStartAngleOfSimpleOrbit);
                }
                return Reply(prefix + "ReconResult_Event", result);
            }
            return null;
        }

        private static BusMessage Reply(string messageID, IMessage payload)
        {
            BusMessage reply = new BusMessage { sMessageID = messageID, sSourceNodeName = "ReconServer", pData = payload.ToByteArray() };
            reply.nDataLen = reply.pData.Length;
            return reply;
        }

        /// <summary>
        /// Backprojects views of Width x Height float32 projections over a circular orbit into a Width x Width x Height
        /// float32 volume written beside them, projection row r into slice Height - 1 - r, as the volume's first slice
        /// lies at the far end of the detector; Failed when the projections are missing or short.
        /// </summary>
        private static ReconResult_Proto Reconstruct(string folder, string reconID, string projectionFile, FilterParam_Proto filter,
                                                     int views, double arc, double startAngle)
        {
            ReconResult_Proto result = new ReconResult_Proto { ReconID = reconID, Outcome = "Failed" };
            int width = filter.NXDimSize;
            int height = filter.NYDimSize;
            int frameSize = width * height;
            string projectionPath = Path.Combine(folder, projectionFile);
            if (views <= 0 || frameSize <= 0 || !File.Exists(projectionPath) || new FileInfo(projectionPath).Length < 4L * views * frameSize)
            {
                return result;
            }

            float[] projections = new float[views * frameSize];
            Buffer.BlockCopy(File.ReadAllBytes(projectionPath), 0, projections, 0, projections.Length * 4);
            float[] volume = new float[width * width * height];
            double centre = (width - 1) / 2.0;
            for (int view = 0; view < views; view++)
            {
                double angle = (startAngle + view * arc / views) * Math.PI / 180.0;
                for (int y = 0; y < width; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        double bin = (x - centre) * Math.Cos(angle) + (y - centre) * Math.Sin(angle) + centre;
                        int left = (int)Math.Floor(bin);
                        if (left < 0 || left + 1 >= width)
                        {
                            continue;
                        }
                        double weight = bin - left;
                        for (int z = 0; z < height; z++)
                        {
                            int row = view * frameSize + (height - 1 - z) * width + left;
                            volume[(z * width + y) * width + x] += (float)(((1 - weight) * projections[row] + weight * projections[row + 1]) / views);
                        }
                    }
                }
            }

            result.ReconedDataPath = reconID + "_Recon.dat";
            byte[] bytes = new byte[volume.Length * 4];
            Buffer.BlockCopy(volume, 0, bytes, 0, bytes.Length);
            File.WriteAllBytes(Path.Combine(folder, result.ReconedDataPath), bytes);
            result.Outcome = "Succeeded";
            result.Dimensions.Add(new[] { width, width, height });
            result.PixelSpacings.Add(new double[] { filter.FPixelSizeX, filter.FPixelSizeX, filter.FPixelSizeY });
            result.CenterOffset.Add(new double[] { 0, 0, 0 });
            result.NumOfTimeSlots = 1;
            return result;
        }
    }
}
