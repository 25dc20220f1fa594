/*
 * Appends messages to a per-day text file in a LogDataU folder under the application base
 * directory, putting the current time before each line. When an append fails, ErrorLog calls Check
 * to create the folder and retries once, and every exception is caught, so logging never throws to
 * the caller.
 */
using System;
using System.IO;

public class WebServiceLogTracker
{
	public WebServiceLogTracker()
	{		
        try
            {
                // The extension is a static field, so each new instance sets it for all instances.
                extnsn = ".txt";
            }
        catch (System.Exception)
            {
            }		
	}
    /// <summary>
    /// LogPath is joined to the folder name by plain concatenation, so it must end with a path
    /// separator.
    /// </summary>
    public static string LogPath = AppDomain.CurrentDomain.BaseDirectory;	
    private static string  sPath;
    private static string _Format;
    private static string extnsn;   

    public void Check()
    {
        if (!Directory.Exists(LogPath+"LogDataU\\"))
        {
            Directory.CreateDirectory(LogPath+"LogDataU\\");
        }
    }
    public void ErrorLog(string e1,string e2 = null)
        {
            try
            {             
               string filepath = LogPath + "LogDataU\\";
               // The file name is today's date in dd-MMM-yyyy form, so one day's messages share a
               // file and a new file starts after midnight.
               string temp_Date = (DateTime.Now).ToString("dd-MMM-yyyy");
              if (e2 != null)
              {
                  try
                      {
                        // Both messages go out in one append, but DateTime.Now is read separately
                        // for each line, so their times can differ slightly.
                        File.AppendAllText(filepath + temp_Date + extnsn, DateTime.Now + " : " + e1 + Environment.NewLine + DateTime.Now + " : " + e2 + Environment.NewLine);
                      }
                  catch (System.Exception)
                      {
                        Check();
                        try
                            {
                                File.AppendAllText(filepath + temp_Date + extnsn, DateTime.Now + " : " + e1 + Environment.NewLine + DateTime.Now + " : " + e2 + Environment.NewLine);
                            }
                        catch (System.Exception)
                            {
                                Check();
                            }
                      }
                }
              else
                {
                        try
                            {
                                File.AppendAllText(filepath + temp_Date + extnsn, DateTime.Now + " : " + e1 + Environment.NewLine);
                            }
                        catch (System.Exception)
                            {
                            // This retry covers a missing folder: Check creates it and the append
                            // is tried once more.
                            Check();
                           try
                                {
                                    File.AppendAllText(filepath + temp_Date + extnsn, DateTime.Now + " : " + e1 + Environment.NewLine);
                                }
                           catch (System.Exception)
                                {
                                    Check();
                                }
                            }
                }
                }            
            
            catch (System.Exception)
            {
           }

        }
}
