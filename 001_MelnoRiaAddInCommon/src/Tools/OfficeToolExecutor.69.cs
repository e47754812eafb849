/*
 * Handles Outlook tool calls by routing each resource to its own helper and treating "mail" here,
 * with get, list, search, create, update and export actions. For mail, get summarizes the open
 * item and its compose part, create opens a reply, reply-all, forward or new draft (or reuses an
 * open compose), and update edits only an unsent open item. Preview calls return a description
 * before any item is changed, and each path ends by saving the touched item and returning a
 * compact key=value result string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using MelnoRia.AddIn.Common.Outlook;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static OfficeToolExecutionResult _executeOutlook(OfficeToolCall call, OfficeHostSurface surface)
        {
            InProcessOffice.ResolveApplication("outlook");
            // Resources other than mail are dispatched before any mail validation; appointment and
            // task helpers receive only the call, not the host surface.
            if (call.Resource == "attachment")
                return _outlookAttachment(call, surface);
            if (call.Resource == "folder")
                return _outlookFolder(call, surface);
            if (call.Resource == "appointment")
                return _outlookAppointment(call);
            if (call.Resource == "signature")
                return _outlookSignature(call, surface);
            if (call.Resource == "category")
                return _outlookCategory(call, surface);
            if (call.Resource == "task")
                return _outlookTask(call);
            // An unknown resource yields a failed result rather than an exception.
            if (call.Resource != "mail")
                return OfficeToolExecutionResult.Fail("Unknown Outlook resource: " + call.Resource);

            // Action and property names are checked against these lists before any mail branch
            // runs, so every mail action shares one accepted property set.
            call.RequireAction("get", "list", "search", "create", "update", "export");
            call.ValidateProperties(
                "kind", "subject", "bodyHtml", "position", "to", "cc", "bcc", "replaceEntireBody",
                "folderPath",
                "format", "fileId",
                "mail", "index", "unreadOnly", "flaggedOnly", "importance",
                "fromContains", "subjectContains", "receivedAfter", "receivedBefore", "query");

            // Export is routed before the application object is resolved below and works from the
            // surface.
            if (call.Action == "export")
                return _outlookMailExport(call, surface);

            dynamic app = InProcessOffice.ResolveApplication("outlook");

            if (call.Action == "list" || call.Action == "search")
                return _outlookMailList(call, app);
            // A get with an index reads a mail through the application; without an index, get
            // falls through to the currently open item.
            if (call.Action == "get" && call.HasProperty("index"))
                return _outlookMailGetByIndex(call, app);

            if (call.Action == "get")
            {
                dynamic item = _requireMailItem(surface);
                bool isDraft = InProcessOffice.IsUnsentMail(item);
                string fullBody = Convert.ToString(item.HTMLBody) ?? "";
                // Item1 is the compose part above the quoted thread; when it is blank, the full
                // HTML body is reported instead.
                string composeOnly = HtmlMail.SplitComposeAndQuote(fullBody).Item1;
                string bodyForCompose = string.IsNullOrWhiteSpace(composeOnly)
                    ? fullBody
                    : composeOnly;

                // The result is newline-joined lines, with the body on the line after
                // "composeHtml=", cut by _shorten at 15000.
                var info = new List<string>
                {
                    "status=" + (isDraft ? "draft" : "received"),
                    string.Format("subject={0}", Convert.ToString(item.Subject)),
                    string.Format("to={0}", Convert.ToString(item.To)),
                    string.Format("cc={0}", Convert.ToString(item.CC)),
                    string.Format("bcc={0}", Convert.ToString(item.BCC)),
                    string.Format("attachments={0}", _outlookAttachmentCount(item))
                };
                info.Add("composeHtml=");
                info.Add(_shorten(bodyForCompose, 15000));

                return OfficeToolExecutionResult.Ok(string.Join("\n", info));
            }

            if (call.Action == "create")
            {
                // Kind defaults to "reply" when absent.
                string kind = call.GetEnum("kind", "reply", "reply", "replyAll", "forward", "new");
                string bodyHtml = call.RequireString("bodyHtml");
                // Preview returns before any Outlook item is read or created, showing at most 2000
                // characters of the body.
                if (call.Preview)
                    return OfficeToolExecutionResult.Preview("would create " + kind + " draft:\n" + _shorten(bodyHtml, 2000));

                dynamic draft;
                if (kind != "new")
                {
                    dynamic current = _requireMailItem(surface);
                    // When the rule says the open unsent compose should be reused, that item is
                    // edited in place with its body replaced, and no new reply or forward is
                    // generated.
                    if (MelnoRia.AddIn.Common.Outlook.OutlookCompose.CreateShouldReuseOpenCompose(kind, InProcessOffice.IsUnsentMail(current)))
                    {
                        _applyMailSubjectAndRecipients(current, call);
                        _applyMailBody(current, bodyHtml, "replace", false);
                        _outlookApplyItemBag(current, call, "mail", requireUnsent: true);
                        current.Save();
                        // Display errors are swallowed because the draft is already saved.
                        try { current.Display(false); } catch { }
                        return OfficeToolExecutionResult.Ok(string.Format("draftUpdated=reuseOpenCompose kind={0} html={1}", kind, HtmlMail.LooksLikeHtml(bodyHtml)));
                    }

                    dynamic forward = null;
                    // The default branch covers "reply".
                    switch (kind)
                    {
                        case "replyAll": forward = current.ReplyAll(); break;
                        case "forward": forward = current.Forward(); break;
                        default: forward = current.Reply(); break;
                    }
                    draft = forward;
                    _applyMailSubjectAndRecipients(draft, call);
                    // The new text is prepended to the generated body so the quoted original that
                    // Outlook placed there is kept.
                    var previous = Convert.ToString(draft.HTMLBody) ?? "";
                    draft.HTMLBody = HtmlMail.PrependDraftToHtmlBody(bodyHtml, previous);
                    _outlookApplyItemBag(draft, call, "mail", requireUnsent: true);
                    draft.Save();
                    draft.Display(false);
                    return OfficeToolExecutionResult.Ok(string.Format(
                        "draftCreated={0} html={1}",
                        kind,
                        HtmlMail.LooksLikeHtml(bodyHtml)));
                }

                // 0 is the Outlook mail-item type; a new draft converts bodyHtml through
                // ToHtmlBody rather than prepending.
                draft = app.CreateItem(0);
                _applyMailSubjectAndRecipients(draft, call);
                draft.HTMLBody = HtmlMail.ToHtmlBody(bodyHtml);
                _outlookApplyItemBag(draft, call, "mail", requireUnsent: true);
                draft.Save();

                // folderPath is honored only for new drafts, not for replies or forwards.
                string folderPath = call.GetString("folderPath");
                if (!string.IsNullOrWhiteSpace(folderPath))
                {
                    // Falls back to the MAPI namespace when Session is null.
                    dynamic session = app.Session ?? app.GetNamespace("MAPI");
                    object targetFolder = _outlookResolveFolder(session, folderPath);
                    draft.Save();
                    // Move returns the item in its new folder, so draft is reassigned to keep
                    // later calls on the moved copy.
                    draft = draft.Move(targetFolder);
                    try { draft.Display(false); } catch { }
                    // The format string's trailing space separates the html flag from the appended
                    // folderPath.
                    return OfficeToolExecutionResult.Ok(string.Format(
                        "draftCreated=new html={0} ",
                        HtmlMail.LooksLikeHtml(bodyHtml)) + "folderPath=" + folderPath);
                }

                draft.Display(false);
                return OfficeToolExecutionResult.Ok(string.Format(
                    "draftCreated=new html={0}",
                    HtmlMail.LooksLikeHtml(bodyHtml)));
            }

            // An update needs either a plain property or a non-empty mail bag; otherwise it is
            // rejected before the open item is touched.
            var props = OfficePropertyBag.Read(call, "mail", "mail");
            if (!call.HasAnyProperty() && props.Count == 0)
                throw new OfficeToolArgumentException("action=update needs at least one property (subject, bodyHtml, to, cc, bcc) or mail={…}.");

            dynamic openItem = _requireMailItem(surface);
            // Only unsent items may be updated; a received mail raises the DRAFT_ONLY_UPDATE rule
            // with guidance to create a draft first.
            if (!MelnoRia.AddIn.Common.Outlook.OutlookCompose.UpdateAllowedOnOpenItem(InProcessOffice.IsUnsentMail(openItem)))
                throw OfficeToolArgumentException.ForRule(
                    "DRAFT_ONLY_UPDATE",
                    "outlook_mail action=update only changes an unsent draft/compose. The open item is a received mail (Sent=true). Use action=create kind=reply|replyAll|forward to open a draft, then update that draft (status=draft from action=get).");
            string subject = call.GetString("subject");
            string bodyHtmlUpdate = call.GetString("bodyHtml");
            string positionRaw = call.GetEnum("position", "prepend", "prepend", "append", "replace", "start", "end");
            // Aliases are normalized, so "start" becomes "prepend" and "end" becomes "append"; the
            // result string reports the normalized value.
            string position = positionRaw == "start" ? "prepend"
                : positionRaw == "end" ? "append"
                : positionRaw;
            // Preview lists only a non-blank subject or body plus bag lines, comparing the new
            // subject with the current one.
            if (call.Preview)
            {
                var p = new List<string>();
                if (!string.IsNullOrWhiteSpace(subject)) p.Add(string.Format("subject: {0} -> {1}", Convert.ToString(openItem.Subject), subject));
                if (!string.IsNullOrWhiteSpace(bodyHtmlUpdate)) p.Add("body (" + position + "): " + _shorten(bodyHtmlUpdate, 2000));
                p.AddRange(OfficePropertyBag.PreviewLines(props, "mail"));
                return OfficeToolExecutionResult.Preview("would update open draft:\n" + string.Join("\n", p));
            }

            _applyMailSubjectAndRecipients(openItem, call);
            // The body is changed only when bodyHtml is non-blank; replaceEntireBody is read just
            // for that case.
            if (!string.IsNullOrWhiteSpace(bodyHtmlUpdate))
            {
                bool replaceEntireBody = false;
                call.TryGetBool("replaceEntireBody", out replaceEntireBody);
                _applyMailBody(openItem, bodyHtmlUpdate, position, replaceEntireBody);
            }
            // The bag returns change descriptions that are appended after a space; with none, the
            // result is just "draftUpdated position=prepend" (or the chosen position).
            dynamic after = _outlookApplyItemBag(openItem, call, "mail", requireUnsent: true);
            openItem.Save();
            return OfficeToolExecutionResult.Ok("draftUpdated position=" + position
                + (after.Count == 0 ? "" : " " + string.Join(" ", after)));
        }
    }
}
