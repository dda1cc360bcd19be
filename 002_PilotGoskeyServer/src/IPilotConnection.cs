using System;
using System.IO;
using System.Threading.Tasks;
using PilotGoskey.Core;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api;
using Welletec.Pilot.Server.Api.Contracts;

namespace PilotGoskeyServer
{
    /// <summary>
    /// Подключение Службы к Pilot-Server.
    /// </summary>
    /// <remarks>
    /// Служба входит в Базу только под учётной записью администратора.
    /// </remarks>
    public interface IPilotConnection
    {
        /// <summary>
        /// Асинхронный API сервера.
        /// </summary>
        IServerAsyncApi ServerApi { get; }

        /// <summary>
        /// Асинхронный API для чтения содержимого файлового архива.
        /// </summary>
        IFileArchiveAsyncApi FileArchiveApi { get; }

        /// <summary>
        /// Информация о подключённой Базе и о том, под какой записью служба вошла (<see cref="DDatabaseInfo.Person"/>).
        /// </summary>
        DDatabaseInfo DatabaseInfo { get; }

        /// <summary>
        /// Завершается, когда подключение к серверу разорвано. Результат — причина разрыва.
        /// </summary>
        Task<Exception> Lost { get; }

        /// <summary>
        /// Устанавливает подключение и входит в Базу.
        /// </summary>
        /// <param name="creds">Параметры подключения.</param>
        /// <param name="clientIdentity">Идентификатор клиента, под которым Служба входит на сервер.</param>
        /// <returns>Подключение готово, когда возвращается Task.</returns>
        Task ConnectAsync(ConnectionCredentials creds, string clientIdentity = Const.ProductName);

        /// <summary>
        /// Регистрирует обработчик команд сервера.
        /// </summary>
        void RegisterCommandHandler<T>(T handler);
    }

    /// <summary>
    /// Потоковое чтение файла из файлового архива Pilot блоками по 512 Кбайт.
    /// </summary>
    public static class PilotConnectionExtensions
    {
        public static async Task DownloadFileAsync(this IPilotConnection connection, INFile file, Stream stream)
        {
            // The stream is sized to the file and written from position 0, so anything left over
            // in a longer stream is cut off.
            stream.SetLength(file.Size);
            stream.Position = 0;

            const int block = 512 * 1024;
            long pos = 0;
            // A zero-size file makes no requests and leaves an empty stream.
            while (pos < file.Size)
            {
                // The last block is shorter. A 1,300,000-byte file is read as 524,288, 524,288 and
                // then 251,424 bytes. The cast cannot overflow because the value never exceeds the
                // block size.
                int toRead = (int)Math.Min(block, file.Size - pos);
                byte[] chunk = await connection.FileArchiveApi.GetFileChunkAsync(file.Id, pos, toRead);
                await stream.WriteAsync(chunk, 0, chunk.Length);
                pos += block;
            }
        }
    }
}
