/*
 * Exercises the FenviVo logging and utility helpers through xUnit facts that check what they
 * visibly produce: lines appended to the day's log file, the status, content type and body written
 * to an in-memory HttpResponse, the raw request a loopback HttpListener receives, padded and
 * measured strings, and mail settings read from an application config. Each log fact tags its
 * messages with a fresh GUID and then picks the one log line that contains it, so lines from
 * earlier runs in the same file don't match. Mail settings are read in a separate application
 * domain through OwnDomain, and the values come back as a string array stored under "Result".
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using FenviVo.LOG;
using FenviVo.Utility;
using Xunit;

/// <summary>
/// Adds no members, so the facts below exercise only the behaviour that
/// clsConfigReaderWithEMailSettings itself provides.
/// </summary>
public class MailSettings : clsConfigReaderWithEMailSettings
{
}

/// <summary>
/// Runs a call in an application domain of its own, with the given config file or the tests' App.config,
/// and returns what it left under "Result". Under Mono, the first use of System.Web in a domain (an
/// HttpContext, or HttpUtility's encoding as PostDataToAvailableSite uses it) starts HttpRuntime, which
/// replaces that domain's configuration system with one that reads web.config: from then on
/// ConfigurationManager.AppSettings reads null there. The web and posting tests run in the tests' domain,
/// so the settings are read in a fresh one, where the application's config file is what counts.
/// </summary>
static class OwnDomain
{
    public static String[] Run(CrossAppDomainDelegate call, String configFile = null)
    {
        // ApplicationBase is the test directory, so the new domain can load the test and FenviVo
        // assemblies. Only the config file differs from the test domain.
        var domain = AppDomain.CreateDomain("Test", null, new AppDomainSetup
        {
            ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationFile = configFile ?? AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
        });
        try
        {
            domain.DoCallBack(call);
            // The result is read before the domain is unloaded, because the domain's data is gone
            // once it is unloaded.
            return (String[])domain.GetData("Result");
        }
        finally
        {
            // This runs in finally, so a callback that throws still unloads its domain before the
            // exception reaches the fact.
            AppDomain.Unload(domain);
        }
    }
}

public class LogTests
{
    static String LoggedLineWith(String text)
    {
        // The file is named after today's date, for example LOG/LOG20240131.LOG under the base
        // directory.
        String file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LOG", "LOG" + DateTime.Now.ToString("yyyyMMdd") + ".LOG");
        // Single throws if no line or more than one line holds the text, so each caller passes a
        // text that is unique to this run.
        return File.ReadAllLines(file).Single(line => line.Contains(text));
    }

    [Fact]
    public void NormalAppendsOneLineWithTimeTypeFunctionAndUser()
    {
        String id = Guid.NewGuid().ToString("N");
        NormalTextLog.Normal("normal " + id, "Orders.Save", "Ann");
        // The pattern checks a timestamp of the form dddd.dd.dd.dd.dd.dd.ddd, then the type and
        // the function in brackets, then the user, a full-width colon and the message.
        Assert.Matches(@"^\d{4}(\.\d{2}){5}\.\d{3}\[Normal\]\[Orders\.Save\]Ann：normal " + id + "$", LoggedLineWith(id));
    }

    [Fact]
    public void ErrorOverloadsLogTheirDetailsUnderTheCallersName()
    {
        String id = Guid.NewGuid().ToString("N");
        // When no function or user is given, the line carries the calling method as Class.Method
        // and the user "(System)".
        const String Prefix = "[Error][LogTests.ErrorOverloadsLogTheirDetailsUnderTheCallersName](System)：";
        NormalTextLog.ErrorOccur("text " + id);
        Assert.EndsWith(Prefix + "text " + id, LoggedLineWith("text " + id));

        Exception ex = new InvalidOperationException("broken " + id);
        // The expected line contains "a & b: ", so the prefix text is HTML-decoded before it is
        // logged. The exception was never thrown, so nothing follows "[StackTrace]".
        NormalTextLog.ErrorOccur(ref ex, null, "a &amp; b: ");
        Assert.EndsWith(Prefix + "a & b: broken " + id + "[StackTrace]", LoggedLineWith("broken " + id));

        FormatException fex = new FormatException("format " + id);
        NormalTextLog.ErrorOccur(ref fex);
        Assert.EndsWith(Prefix + "format " + id + "[StackTrace]", LoggedLineWith("format " + id));

        SmtpException se = new SmtpException(SmtpStatusCode.MailboxBusy, "smtp " + id);
        NormalTextLog.ErrorOccur(ref se);
        // SmtpException has a format of its own: the status code name, the message, and a
        // stack-trace label that stays empty because the exception was not thrown.
        Assert.EndsWith(Prefix + "狀態碼：MailboxBusy,訊息：smtp " + id + ",例外狀況時呼叫堆疊：", LoggedLineWith("smtp " + id));
    }
}

public class WebResponseTests
{
    static String[] Respond(Func<HttpContext, HttpContext> respond)
    {
        var body = new StringWriter();
        // The response writes into the StringWriter, so the body can be read back without a
        // server. The delegate returns the context because the NetUtility methods take it by ref.
        var context = respond(new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(body)));
        return new[] { context.Response.StatusCode.ToString(), context.Response.ContentType, body.ToString() };
    }

    [Fact]
    public void ReturnResultAnswersTextOrBase64BytesWithStatus200()
    {
        String text = "{\"done\":true}";
        Byte[] bytes = { 1, 2, 255 };
        Assert.Equal(new[] { "200", "application/json", text }, Respond(context => { NetUtility.ReturnResult(ref context, ref text, "application/json"); return context; }));
        // Bytes are answered in Base64: 01 02 FF splits into the 6-bit groups 0, 16, 11 and 63,
        // which gives "AQL/".
        Assert.Equal(new[] { "200", "application/octet-stream", "AQL/" }, Respond(context => { NetUtility.ReturnResult(ref context, ref bytes, "application/octet-stream"); return context; }));
    }

    [Fact]
    public void ReturnExceptionAnswersStatus500WithMessageAndStackTrace()
    {
        Exception thrown = null;
        try
        {
            // The exception is thrown for real so that it has a stack trace, which must name this
            // method in the answer.
            throw new InvalidOperationException("broken");
        }
        catch (Exception ex)
        {
            thrown = ex;
        }
        var answer = Respond(context => { NetUtility.ReturnException(ref context, ref thrown); return context; });
        Assert.Equal("500", answer[0]);
        Assert.Equal("text/plain", answer[1]);
        Assert.StartsWith("broken[例外發生時呼叫堆疊]", answer[2]);
        Assert.Contains("WebResponseTests.ReturnExceptionAnswersStatus500WithMessageAndStackTrace", answer[2]);
    }
}

public class PostingTests
{
    /// <summary>
    /// Answers one request on a loopback HttpListener with its method, query, content type and body.
    /// </summary>
    static String Echo(Func<String, String> call)
    {
        String url = "http://127.0.0.1:" + StandIn.FreePort() + "/";
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(url);
            listener.Start();
            var server = Task.Run(() =>
            {
                // The server handles exactly one request, so each call to Echo may send only one.
                var context = listener.GetContext();
                var request = context.Request;
                // The echo has the form method|query|content type|body, so an empty part, such as
                // the content type of a GET, shows up as two bars next to each other.
                var answer = Encoding.UTF8.GetBytes(request.HttpMethod + "|" + request.Url.Query + "|" + request.ContentType + "|" + new StreamReader(request.InputStream).ReadToEnd());
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            });
            String result = call(url + "form");
            // Waiting on the server task surfaces any exception it raised and makes sure the
            // response was finished before the listener is disposed.
            server.Wait();
            return result;
        }
    }

    [Fact]
    public void PostSendsTheKeyValuesFormEncoded()
    {
        var form = new[] { new clsKeyValue { strKey = "name", objValue = "A & B" }, new clsKeyValue { strKey = "count", objValue = 3 } };
        // The values are form-encoded, so a space becomes + and & becomes %26, and the number 3 is
        // sent as its text.
        Assert.Equal("POST||application/x-www-form-urlencoded|name=A+%26+B&count=3", Echo(url => NetUtility.PostDataToAvailableSite(url, form)));
    }

    [Fact]
    public void GetSendsItsParametersInTheQueryAndOtherMethodsInTheBody()
    {
        Assert.Equal("GET|?a=1&b=2||", Echo(url => NetUtility.GetDataFromAvailableSite(url, "a=1&b=2")));
        // With POST, the parameter string goes into the body unchanged and no content type is
        // sent.
        Assert.Equal("POST|||a=1&b=2", Echo(url => NetUtility.GetDataFromAvailableSite(url, "a=1&b=2", "POST")));
    }
}

public class StringTests
{
    [Fact]
    public void PaddingFillsToTheByteWidthAndNeverCuts()
    {
        Assert.Equal("   ab", StringAccess.PadLeftFitBytes("ab", 5));
        Assert.Equal("ab**", StringAccess.PadRightFitBytes("ab", 4, '*'));
        // The byte width is measured with Encoding.Default, so the expected number of spaces is
        // computed with the same encoding rather than fixed.
        Assert.Equal("中" + new String(' ', 6 - Encoding.Default.GetByteCount("中")), StringAccess.PadRightFitBytes("中", 6));
        Assert.Equal("abcdef", StringAccess.PadLeftFitBytes("abcdef", 3));
        Assert.Equal("abc", StringAccess.RemoveSubstring("a--b--c", "--"));
    }

    [Fact]
    public void MeasureStringCountsCharactersByTheirUtf8Width()
    {
        String text = "ab中文é";
        var statistics = StringAccess.StringLengthStatistics.MeasureString(ref text);
        Assert.Equal(5UL, statistics.CharCount);
        // In UTF-8, a and b take one byte each, 中 and 文 take three, and é takes two. The fact
        // expects the groups in the order in which each width first appears.
        Assert.Equal(new[] { "1:2", "3:2", "2:1" }, statistics.BytesPerCharCounts.Select(count => count.CharBytes + ":" + count.CharCount));
    }
}

public class MailSettingsTests
{
    static void ReadSettings()
    {
        var settings = new MailSettings();
        String port;
        try
        {
            // Portnumber may throw, and the name of the exception type is reported instead of a
            // port so that the fact can compare it.
            port = settings.Portnumber.ToString();
        }
        catch (Exception ex)
        {
            port = ex.GetType().Name;
        }
        // A String array can cross the domain boundary, and OwnDomain.Run returns it.
        AppDomain.CurrentDomain.SetData("Result", new[] { settings.ServerAddress, port, settings.enableSSL.ToString(), settings.EMailFrom, settings.Password });
    }

    [Fact]
    public void ASubclassReadsTheMailSettingsOfTheApplication()
    {
        Assert.Equal(new[] { "smtp.example.com", "587", "True", "sender@example.com", "mail-secret" }, OwnDomain.Run(ReadSettings));
    }

    [Fact]
    public void ANonNumericOrMissingPortThrowsAndOtherSslTextIsFalse()
    {
        String config = Path.GetTempFileName();
        try
        {
            File.WriteAllText(config, "<configuration><appSettings><add key=\"smtpPort\" value=\"25a\" /><add key=\"smtpEnableSSL\" value=\"yes\" /></appSettings></configuration>");
            // The value "25a" is not a number, so reading the port throws FormatException. "yes"
            // is not read as true, and keys that are missing read as null.
            Assert.Equal(new[] { null, "FormatException", "False", null, null }, OwnDomain.Run(ReadSettings, config));
            File.WriteAllText(config, "<configuration><appSettings><add key=\"smtpEnableSSL\" value=\"TRUE\" /></appSettings></configuration>");
            // A missing port gives ArgumentNullException, while "TRUE" reads as True, so the SSL
            // text is matched without regard to case.
            Assert.Equal(new[] { null, "ArgumentNullException", "True", null, null }, OwnDomain.Run(ReadSettings, config));
        }
        finally
        {
            File.Delete(config);
        }
    }
}
