using System;
using System.IO;
using Xunit;

public class ServiceTests
{
    [Fact]
    public void ErrorLogAppendsBothTextsToTheDayFile()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory + "LogDataI";
        Directory.CreateDirectory(folder);
        string first = "first " + Guid.NewGuid(), second = "second " + Guid.NewGuid();

        new Service().ErrorLog(first, second);

        string text = File.ReadAllText(Path.Combine(folder, DateTime.Now.ToString("dd-MMM-yyyy") + ".txt"));
        Assert.Contains(" : " + first + Environment.NewLine, text);
        Assert.Contains(" : " + second + Environment.NewLine, text);
    }
}
