/*
 * Packs and unpacks app service messages that carry a string split into pieces. PayloadCreator
 * stores the command, the subcommand and the string cut into 64-character entries named data0,
 * data1 and so on. PayloadParser reads the subcommand and joins the data entries back in order.
 * The two match only when a message holds exactly two keys besides its data entries.
 */
using IXVEVO.DynamicWallpaper.Logging;
using System;
using System.Collections.Generic;
using Windows.Foundation.Collections;

namespace IXVEVO.DynamicWallpaper
{
    public static class PayloadHelper
    {
        public const string _Command = "command";
        public const string _ValueName = "valueName";
        public const string DynamicWallpaperCmd = "dynamicWallpaper";
        public const string SubCommand = "subCommand";
        public const int stringPieceMaxSize = 64;
        public static (string, string) PayloadParser(ValueSet vs)
        {
            string cmd = string.Empty;
            string ret = string.Empty;
            try
            {
                string response = string.Empty;
                // Assumes exactly two non-data keys. For example, a message with command,
                // subCommand and data0 to data2 has Count 5, so size is 3. A missing key throws;
                // the cmd already read is kept and the value stays empty.
                int size = vs.Count - 2; // 2 for Cmd, SubCmd
                cmd = vs[PayloadHelper.SubCommand].ToString();
                for (int i = 0; i < size; i++)
                {
                    string dataName = string.Format("data{0}", i);
                    response += vs[dataName].ToString();
                }

                ret = response;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{ex}");
            }
            return (cmd, ret);
        }
        public static ValueSet PayloadCreator(string subCmd, string returnJsonString)
        {
            LogHelper.WriteLog($"{returnJsonString}");
            var res = new ValueSet();
            //command
            res.Add(PayloadHelper._Command, PayloadHelper.DynamicWallpaperCmd);
            //subCommand
            res.Add(PayloadHelper.SubCommand, subCmd);
            //string in return string
            List<string> stringList = DecomposeString(returnJsonString, stringPieceMaxSize);
            // A null or empty string gives no data entries, so the message holds only its two keys
            // and parses back as an empty value.
            for (int i = 0; i < stringList.Count; i++)
            {
                string dataName = string.Format("data{0}", i);
                res.Add(dataName, stringList[i]);
            }
            return res;
        }
        private static List<string> DecomposeString(string target, int maxSize)
        {
            var result = new List<string>();
            if (!string.IsNullOrEmpty(target))
            {
                for (int i = 0; i < target.Length; i += maxSize)
                {
                    // The last piece takes whatever remains; for example, a 150-character string
                    // gives pieces of 64, 64 and 22 characters, starting at 0, 64 and 128.
                    int length = target.Length - i > maxSize ? maxSize : target.Length - i;
                    result.Add(target.Substring(i, length));
                }
            }
            return result;
        }
    }
}
