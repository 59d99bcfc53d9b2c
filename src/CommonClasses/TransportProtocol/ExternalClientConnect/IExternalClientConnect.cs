using System;
using System.Threading.Tasks;

namespace CommonClasses.TransportProtocol.ExternalClientConnect
{
    /// <summary>
    /// Интерфейс для работы с внешними клиентами (WebSocket, TCP и т.д.)
    /// </summary>
    public interface IExternalClientConnect : IDisposable
	{
		/// <summary>
		/// Уникальный идентификатор клиента
		/// </summary>
		string Id { get; }

		/// <summary>
		/// Состояние соединения
		/// </summary>
		bool IsConnected { get; }

		/// <summary>
		/// Отправка сообщения клиенту
		/// </summary>
		/// <param name="message">Сообщение</param>
		/// <returns></returns>
		Task SendAsync(string message);

		/// <summary>
		/// Закрыть соединение с клиентом
		/// </summary>
		/// <param name="reason">Причина закрытия</param>
		/// <returns></returns>
		Task CloseAsync(string reason = null);
	}
}
