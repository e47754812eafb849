/*
 * Runs one Outlook attachment tool call against the current mail item, after checking the action
 * and the allowed property names. The source property (default open) picks whose attachments are
 * read: list, get and export work on that resolved collection. Create and delete always act on the
 * open item's own attachments, and copy moves a file attachment from another item onto an open
 * draft. Copy, export, create and delete return a preview message instead of acting when the call
 * is in preview mode. Temporary files written for get, copy and inline create content are deleted
 * in finally blocks, and any failure to delete them is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        static OfficeToolExecutionResult _outlookAttachment(OfficeToolCall call, OfficeHostSurface surface)
        {
            call.RequireAction("list", "get", "create", "delete", "copy", "export");
            call.ValidateProperties("index", "name", "path", "fileId", "source");
            dynamic item = _requireMailItem(surface);
            string source = call.GetEnum("source",
                "open", new[] { "open", "parent", "selection" });
            // Every action except create and delete reads from this resolved context rather than
            // from the open item directly.
            var context = _outlookResolveAttachmentSource(item, source);
            dynamic attachments = context.Attachments;
            int count = (int)attachments.Count;

            if (call.Action == "list")
            {
                int files = 0;
                int embedded = 0;
                var rows = new List<string>();
                // Outlook attachment collections are 1-based, so indexes run from 1 to count
                // inclusive.
                for (int i = 1; i <= count; i++)
                {
                    dynamic attachment = attachments.Item(i);
                    string name = (Convert.ToString(attachment.FileName) ?? "");
                    int size = 0;
                    // If the size cannot be read, it stays 0 instead of failing the whole listing.
                    try { size = (int)attachment.Size; } catch { }
                    bool embed = _outlookIsEmbeddedAttachment(attachment);
                    if (embed) embedded++;
                    else files++;
                    // MaxResults caps only the printed rows, while the totals still cover every
                    // attachment. For example, with 30 attachments and MaxResults 10, the header
                    // says attachments=30 and 10 rows follow.
                    if (rows.Count < call.MaxResults)
                        rows.Add(string.Format("#{0} name={1} size={2} kind={3}", i, name, size,
                            embed ? "embedded" : "file"));
                }
                var lines = new List<string>();
                lines.Add("attachments=" + count + " files=" + files + " embedded=" + embedded
                    + " source=" + source
                    + (source == "parent" ? " (original / selected / open received mail)" : ""));
                // The hint is added only when the resolved context is an unsent mail that has
                // embedded images but no file attachments.
                if (InProcessOffice.IsUnsentMail(context) && files == 0 && embedded > 0)
                {
                    lines.Add("hint: open item is a draft with only embedded images (signature/inline). " +
                        "Use source=parent or source=selection to reach the original mail's file attachments.");
                }
                lines.AddRange(rows);
                return OfficeToolExecutionResult.Ok(string.Join("\n", lines));
            }

            if (call.Action == "copy")
            {
                // The draft check is made on the open item itself, not on the resolved source,
                // because the copy is added to the open item.
                if (!InProcessOffice.IsUnsentMail(item))
                {
                    throw new OfficeToolArgumentException(
                        "outlook_attachment action=copy needs an open draft/compose. " +
                        "Open the reply draft first, then: action=list source=parent, " +
                        "action=copy source=parent name=<file>.");
                }
                // With the default source=open, the copy reads from parent; selection and parent
                // are used as given.
                string copyFrom = source == "open" ? "parent" : source;
                var copyResolved = _outlookResolveAttachmentSource(item, copyFrom);
                dynamic copyAtts = copyResolved.Attachments;
                int copyCount = (int)copyAtts.Count;
                int copySrc = _outlookResolveAttachmentIndex(copyAtts, copyCount, call,
                    preferFile: true);
                dynamic copyAttachment = copyAtts.Item(copySrc);
                string copyName = Convert.ToString(copyAttachment.FileName) ?? ("attachment-" + copySrc);
                // An embedded image is refused only when no explicit index was given, so naming an
                // index can copy an inline image.
                if (_outlookIsEmbeddedAttachment(copyAttachment) && !call.TryGetDouble("index", out double _))
                {
                    throw new OfficeToolArgumentException("'" + copyName + "' is an embedded/inline image, not a file attachment. Run action=list source=" + copyFrom + " and copy a kind=file entry.");
                }
                if (call.Preview)
                {
                    return OfficeToolExecutionResult.Preview(
                        "would copy attachment '" + copyName + "' from " + copyFrom + " onto open draft");
                }
                // The GUID keeps concurrent temp names apart, and GetFileName drops any directory
                // part of the attachment name.
                string copyTemp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "melnoria-copy-" + Guid.NewGuid().ToString("N") + "-" + System.IO.Path.GetFileName(copyName));
                try
                {
                    copyAttachment.SaveAsFile(copyTemp);
                    // The file is attached by value, and copyName is passed as the display name so
                    // it matches the source rather than the temp name.
                    item.Attachments.Add(copyTemp, 1 /* olByValue */, System.Type.Missing, copyName);
                    return OfficeToolExecutionResult.Ok("attachmentCopied name=" + copyName + " onto=draft from=" + copyFrom);
                }
                finally
                {
                    // The temp copy is removed whether the Add succeeded or threw.
                    try { System.IO.File.Delete(copyTemp); } catch { }
                }
            }

            if (call.Action == "get")
            {
                int index = _outlookResolveAttachmentIndex(attachments, count, call);
                dynamic attachment = attachments.Item(index);
                string name = Convert.ToString(attachment.FileName) ?? ("attachment-" + index);
                int size = 0;
                try { size = (int)attachment.Size; } catch { }
                // This first check uses the reported size, which is 0 when unreadable, so the byte
                // count is checked again after saving.
                if (size > OutlookAttachmentMaxBytes)
                    throw new OfficeToolArgumentException("Attachment '" + name + "' is " + size + " bytes — max readable size is "
                        + OutlookAttachmentMaxBytes + ". List metadata only, or use a smaller file.");
                string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "melnoria-att-" + Guid.NewGuid().ToString("N") + "-" + System.IO.Path.GetFileName(name));
                try
                {
                    attachment.SaveAsFile(temp);
                    byte[] bytes = System.IO.File.ReadAllBytes(temp);
                    if (bytes.Length > OutlookAttachmentMaxBytes)
                        throw new OfficeToolArgumentException("Attachment '" + name + "' exceeds " + OutlookAttachmentMaxBytes + " bytes.");
                    // The value is plain Base64 of the file bytes, with no data: prefix.
                    string dataUrl = Convert.ToBase64String(bytes);
                    return OfficeToolExecutionResult.Ok(string.Format(
                        "index={0}\nname={1}\nsize={2}\ncontentBase64={3}",
                        index, name, bytes.Length, dataUrl));
                }
                finally
                {
                    try { System.IO.File.Delete(temp); } catch { }
                }
            }

            if (call.Action == "export")
            {
                int index = _outlookResolveAttachmentIndex(attachments, count, call);
                dynamic attachment = attachments.Item(index);
                string name = Convert.ToString(attachment.FileName) ?? ("attachment-" + index);
                // The destination is built before the preview check, so the preview names the same
                // attachment that would be exported.
                string destination = System.IO.Path.Combine(OfficeFileExport.NewFolder(), OfficeFileExport.DestinationName(name, name));
                if (call.Preview) return OfficeToolExecutionResult.Preview("would export attachment '" + name + "'");
                attachment.SaveAsFile(destination);
                return OfficeFileExport.OkWithArtifact(destination,
                    "exported=1 name=" + System.IO.Path.GetFileName(destination) + " source=" + source);
            }

            if (call.Action == "create")
            {
                string path = OfficeFileExport.ResolveInbound(call);
                // Only content that arrived inline as _contentBase64 counts as staged and is
                // deleted afterwards. A caller-supplied path is never removed.
                var staged = call.HasProperty("_contentBase64") ? path : null;
                if (call.Preview)
                {
                    // In preview nothing will attach the staged file, so it is removed at once.
                    if (staged != null) { try { System.IO.File.Delete(staged); } catch { } }
                    return OfficeToolExecutionResult.Preview("would attach " + System.IO.Path.GetFileName(path));
                }
                try
                {
                    item.Attachments.Add(path);
                    return OfficeToolExecutionResult.Ok("attachmentCreated name=" + System.IO.Path.GetFileName(path));
                }
                finally
                {
                    if (staged != null) { try { System.IO.File.Delete(staged); } catch { } }
                }
            }

            // delete
            dynamic deleteAttachments = item.Attachments;
            int deleteCount = (int)deleteAttachments.Count;
            int deleteIndex = _outlookResolveAttachmentIndex(deleteAttachments, deleteCount, call);
            var victim = deleteAttachments.Item(deleteIndex);
            string deleteName = Convert.ToString(victim.FileName) ?? "";
            if (call.Preview)
                return OfficeToolExecutionResult.Preview("would delete attachment #" + deleteIndex + " name=" + deleteName);
            // Remove uses the same 1-based index that was resolved and reported above.
            deleteAttachments.Remove(deleteIndex);
            return OfficeToolExecutionResult.Ok("attachmentDeleted index=" + deleteIndex + " name=" + deleteName);
        }
    }
}
