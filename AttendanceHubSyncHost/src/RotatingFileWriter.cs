using System.Text;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// Writer de arquivo com rotacao por tamanho. Contrato:
///
///   - Ao atingir <c>maxBytes</c> (padrao 32 MB) escritos, rotaciona:
///     <c>log.txt → log.txt.1 → log.txt.2 ...</c> (descarte do mais antigo).
///   - Mantem no maximo <c>keep</c> arquivos rotacionados (padrao = 2).
///   - Thread-safe: este writer faz lock interno antes de encaminhar para o
///     <c>StreamWriter</c>.
///   - <c>AutoFlush = true</c>, logo entrada nova vai direto ao disco.
///
/// Nao depende de pacotes externos.
/// </summary>
public sealed class RotatingFileWriter : TextWriter
{
    /// <summary>
    /// Rotation triggers once the running byte count reaches this; a single large write can
    /// overshoot it before the check runs.
    /// </summary>
    public const long DefaultMaxBytes = 32L * 1024 * 1024;   // 32 MB
    public const int DefaultKeep = 2;                        // log.txt + .1 + .2 (3 arquivos ao todo)

    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _keep;
    private readonly Encoding _encoding = new UTF8Encoding(false);
    private readonly object _gate = new();

    private StreamWriter _writer;
    private long _writtenBytes;
    private bool _disposed;

    public RotatingFileWriter(string path, long maxBytes = DefaultMaxBytes, int keep = DefaultKeep)
    {
        _path = path;
        _maxBytes = Math.Max(64L * 1024, maxBytes);   // floor de 64 KB para evitar rotacao acidental em config zero
        _keep = Math.Max(1, keep);
        _writer = CreateWriter();
        // Appending to an existing file counts its current size, so a restart near the limit
        // rotates soon after instead of growing past it.
        _writtenBytes = File.Exists(path) ? new FileInfo(path).Length : 0;
    }

    public override Encoding Encoding => _encoding;

    public override void Write(char value)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _writer.Write(value);
            // Counts encoded UTF-8 bytes, not chars, so multi-byte text moves toward the limit
            // faster.
            _writtenBytes += _encoding.GetByteCount(value.ToString());
            MaybeRotate();
        }
    }

    public override void Write(char[] buffer, int index, int count)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _writer.Write(buffer, index, count);
            _writtenBytes += _encoding.GetByteCount(buffer, index, count);
            MaybeRotate();
        }
    }

    public override void Write(string? value)
    {
        // A null string writes nothing and takes no lock.
        if (value is null) return;
        lock (_gate)
        {
            if (_disposed) return;
            _writer.Write(value);
            _writtenBytes += _encoding.GetByteCount(value);
            MaybeRotate();
        }
    }

    public override void Flush()
    {
        lock (_gate)
        {
            if (!_disposed) _writer.Flush();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_gate)
            {
                // Repeat disposal returns early, so the inner writer is disposed only once.
                if (_disposed) return;
                _disposed = true;
                _writer.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    private StreamWriter CreateWriter() =>
        new(_path, append: true, encoding: _encoding) { AutoFlush = true };

    private void MaybeRotate()
    {
        // Runs under the caller's lock, so no write can land between closing the file and
        // reopening it.
        if (_writtenBytes < _maxBytes) return;

        // Fecha o atual antes de mover os arquivos abaixo (Windows nao move arquivo aberto).
        _writer.Dispose();

        var current = _path + ".1";
        try
        {
            // Desloca para baixo: .keep → descarta, .keep-1 → .keep, ..., log.txt → .1.
            for (int n = _keep - 1; n >= 1; n--)
            {
                // Walks from the highest index down so each move targets a slot already vacated; with
                // keep=2 only .1 moves to .2.
                var from = $"{_path}.{n}";
                if (!File.Exists(from)) continue;
                var to = $"{_path}.{n + 1}";
                File.Delete(to);   // no-op caso nao exista
                File.Move(from, to);
            }

            // With keep=1 the loop does not run and the old .1 is simply replaced.
            File.Delete(current);
            File.Move(_path, current);
        }
        finally
        {
            // Reopened even when a move fails (the file held by another process), so only this
            // write sees the failure and later writes append to the unrotated file.
            _writer = CreateWriter();
            // Resets before writing the marker line, so that line's bytes are not counted toward the
            // new file.
            _writtenBytes = 0;
        }
        _writer.WriteLine(
            $"{DateTimeOffset.UtcNow:o} LOG_ROTATED previous={current} maxBytes={_maxBytes} keep={_keep}");
    }
}
