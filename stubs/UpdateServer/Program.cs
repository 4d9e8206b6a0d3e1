// Stand-in for the game's update server, so that Update can be tried on this machine with /u.
// Usage: UpdateServer <folder> [address, default http://localhost:8080/]
// POST <address>api/game/resource_datalist_get.html answers "path,sha256,url;" for every file under the folder,
// computed at each request; POST <address>files/<path> answers that file's bytes, or 404.
using System.Net;
using System.Security.Cryptography;
using System.Text;

var root = Path.GetFullPath(args[0]);
var address = args.Length > 1 ? args[1] : "http://localhost:8080/";
var basePath = new Uri(address).AbsolutePath;
var listener = new HttpListener();
listener.Prefixes.Add(address);
listener.Start();
Console.WriteLine("Serving " + root + " at " + address);

while (true)
{
	var context = listener.GetContext();
	var request = context.Request.Url.AbsolutePath.Substring(basePath.Length);
	byte[] body = null;
	if (request == "api/game/resource_datalist_get.html")
	{
		var filesUrl = context.Request.Url.GetLeftPart(UriPartial.Authority) + basePath + "files/";
		var list = new StringBuilder();
		foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
		{
			var path = Path.GetRelativePath(root, file).Replace('\\', '/');
			var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
			list.Append(path + "," + hash + "," + filesUrl + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)) + ";");
		}
		body = Encoding.UTF8.GetBytes(list.ToString());
	}
	else if (request.StartsWith("files/"))
	{
		var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(request.Substring("files/".Length))));
		if (file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file))
		{
			body = File.ReadAllBytes(file);
		}
	}

	context.Response.StatusCode = body == null ? 404 : 200;
	context.Response.OutputStream.Write(body ?? Array.Empty<byte>());
	context.Response.Close();
}
