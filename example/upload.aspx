<%@ Page Language="C#" %>
<%@ Import Namespace="WebSupergoo.ABCUpload6" %>
<html>
<head><title>Upload</title></head>
<body>
<% if (Request.HttpMethod != "POST") { %>
<form method="post" enctype="multipart/form-data" action="upload.aspx?UploadID=<%= Progress.UniqueID() %>">
	<p><input type="file" name="file1" /></p>
	<p><input type="file" name="file2" /></p>
	<p><input type="text" name="note" /></p>
	<p><input type="submit" value="Upload" /></p>
</form>
<% } else {
	try {
		Upload upload = new Upload();
		for (int i = 0; i < upload.Files.Count; i++) {
			UploadedFile file = upload.Files[i];
			file.SaveAs("/uploads/" + file.FileName);
			Response.Write(Server.HtmlEncode(file.FileName + ": " + file.ContentType + ", " + file.ContentLength + " bytes") + "<br />");
		}
		Progress progress = new Progress(Request.QueryString["UploadID"]);
		Response.Write(Server.HtmlEncode("Done " + progress.BytesDone + " of " + progress.BytesTotal + " bytes, " + progress.PercentDone + "%, " + progress.Note + ", finished: " + progress.Finished));
	}
	catch (Exception ex) {
		Response.Write("Refused: " + Server.HtmlEncode(ex.Message));
	}
} %>
</body>
</html>
