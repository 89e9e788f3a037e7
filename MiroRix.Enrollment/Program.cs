/*
 * Reads a one-time enrollment token from the keyboard without echo and passes it to
 * BootstrapTokenHandoff.WriteAsync at a path under the common application data folder. It then
 * polls for up to 60 seconds until that handoff file is gone and a device credential file exists.
 * Exit code 0 means both held, 1 means the wait ran out, and 2 means arguments, redirected input
 * or a caught file error stopped it.
 */
using MiroRix.Infrastructure.Enrollment;

return await RunAsync(args);

static async Task<int> RunAsync(string[] args)
{
    if (args.Length != 0)
    {
        Console.Error.WriteLine("Enrollment token must not be supplied through command-line arguments.");
        return 2;
    }
    if (Console.IsInputRedirected)
    {
        Console.Error.WriteLine("Redirected input is disabled to keep the enrollment token out of scripts and logs.");
        return 2;
    }
    Console.WriteLine("MiroRix Enrollment");
    Console.WriteLine("Masukkan token sekali pakai. Token tidak akan ditampilkan.");
    Console.Write("Token: ");
    var token = ReadHidden();
    Console.WriteLine();
    try
    {
        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Taltavel", "Agent");
        var handoff = Path.Combine(dataDirectory, "bootstrap.token");
        await BootstrapTokenHandoff.WriteAsync(handoff, token);
        Console.WriteLine("Token diterima dengan aman. Menunggu service menyelesaikan enrollment...");
        var credential = Path.Combine(dataDirectory, "state", "device-credential.protected");
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Checks every 500 ms and ends early only once the handoff file is gone and the credential
        // file is present.
        while (DateTime.UtcNow < deadline && (File.Exists(handoff) || !File.Exists(credential)))
        {
            await Task.Delay(500);
        }
        // Rechecked because the deadline alone can end the loop.
        if (!File.Exists(handoff) && File.Exists(credential))
        {
            Console.WriteLine("Enrollment berhasil. Perangkat siap terhubung.");
            return 0;
        }
        Console.Error.WriteLine("Enrollment belum selesai. Token tetap terlindungi untuk dicoba kembali oleh service.");
        return 1;
    }
    catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
    {
        Console.Error.WriteLine(exception.Message);
        return 2;
    }
    finally
    {
        // Clears the token characters on success, timeout and caught errors alike.
        Array.Clear(token);
    }
}
static char[] ReadHidden()
{
    var characters = new List<char>(96);
    while (true)
    {
        var key = Console.ReadKey(intercept: true);
        if (key.Key == ConsoleKey.Enter) break;
        if (key.Key == ConsoleKey.Backspace)
        {
            // Backspace on an empty buffer does nothing.
            if (characters.Count > 0) characters.RemoveAt(characters.Count - 1);
            continue;
        }
        if (char.IsControl(key.KeyChar)) continue;
        // Characters past 512 are dropped, but Enter still ends input.
        if (characters.Count >= 512) continue;
        characters.Add(key.KeyChar);
    }
    return [.. characters];
}
