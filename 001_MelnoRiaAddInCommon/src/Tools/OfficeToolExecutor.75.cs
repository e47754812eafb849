/*
 * Handles one Outlook folder tool call by checking the action and allowed properties, getting the
 * running Outlook application and its session, and branching on the action. "list" reports
 * calendar or mail folders. "create", "rename" and "delete" resolve a folder by path and change
 * it. Any other action moves the mail item taken from the host surface into a resolved folder. In
 * each changing branch a preview returns before the folder is resolved, so a preview does not
 * check that the path exists.
 */
using System;
using System.Collections.Generic;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _outlookFolder(OfficeToolCall call, OfficeHostSurface surface)
        {
            call.RequireAction("list", "create", "rename", "delete", "apply");
            call.ValidateProperties("folderPath", "folderType", "name", "newName");
            var app = InProcessOffice.ResolveApplication("outlook");
            dynamic dynApp = app;
            // If the application's Session property is null, the session is taken from
            // GetNamespace("MAPI") instead.
            dynamic session = dynApp.Session ?? dynApp.GetNamespace("MAPI");
            if (call.Action == "list")
            {
                var folderType = call.GetEnum("folderType", "mail", "mail", "calendar");
                // Only the value "calendar" selects calendar folders; any other value falls
                // through to the mail folder listing below.
                if (folderType == "calendar")
                {
                    dynamic folders = _outlookListCalendarFolders(dynApp, session, call.MaxResults);
                    var active = (string)_outlookActiveCalendarLabel(dynApp, session);
                    // The reply has a count line, then the active calendar label, then one folder
                    // per line.
                    return OfficeToolExecutionResult.Ok("calendarFolders=" + folders.Count + "\nactive=" + active + "\n" + string.Join("\n", folders));
                }
                var list = new List<string>();
                // The walk starts at the session's top-level folders with an empty path prefix,
                // and the result limit is passed along.
                _outlookCollectFolders(session.Folders, "", list, call.MaxResults);
                return OfficeToolExecutionResult.Ok("folders=" + list.Count + "\n" + string.Join("\n", list));
            }
            if (call.Action == "create")
            {
                var folderPath = call.RequireString("folderPath");
                var name = call.RequireString("name");
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview("would create folder '" + name + "' under " + folderPath);
                }
                dynamic parent = _outlookResolveFolder(session, folderPath);
                parent.Folders.Add(name);
                return OfficeToolExecutionResult.Ok("folderCreated name=" + name + " parent=" + folderPath);
            }
            if (call.Action == "rename")
            {
                var folderPath = call.RequireString("folderPath");
                var newName = call.RequireString("newName");
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview("would rename " + folderPath + " to '" + newName + "'");
                }
                dynamic folder = _outlookResolveFolder(session, folderPath);
                folder.Name = newName;
                return OfficeToolExecutionResult.Ok("folderRenamed path=" + folderPath + " newName=" + newName);
            }
            if (call.Action == "delete")
            {
                var folderPath = call.RequireString("folderPath");
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview("would delete folder " + folderPath);
                }
                dynamic folder = _outlookResolveFolder(session, folderPath);
                folder.Delete();
                return OfficeToolExecutionResult.Ok("folderDeleted path=" + folderPath);
            }
            // Any action not matched above reaches this branch, which handles "apply".
            var folderPathApply = call.RequireString("folderPath");
            // The mail item is required before the preview check, so a preview still fails when no
            // mail item is available.
            dynamic mail = _requireMailItem(surface);
            if (call.Preview)
            {
                return OfficeToolExecutionResult.Preview("would move open mail to " + folderPathApply);
            }
            dynamic target = _outlookResolveFolder(session, folderPathApply);
            mail.Move(target);
            return OfficeToolExecutionResult.Ok("mailMoved folderPath=" + folderPathApply);
        }
    }
}
