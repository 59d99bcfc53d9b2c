using System;
using System.Threading;
using System.Threading.Tasks;

namespace CommonClasses.Devices.Transport
{
    /// <summary>
    /// Common byte-stream contract for device links. Errors are kept in Exception rather than
    /// always thrown, so callers should check it and clear it before the next exchange.
    /// </summary>
    public interface ITransport : IDisposable
	{
		/// <summary>
		/// Оригінальний системний об'єкт
		/// </summary>
		object Object { get; }
		/// <summary>
		/// Статус з`єднання
		/// </summary>
		bool IsConnected { get; }
		/// <summary>
		/// Скільки байт в вхідному буфері
		/// </summary>
		int InBufferBytesCount { get; }
		/// <summary>
		/// Скільки байт в вихідному буфері
		/// </summary>
		int OutBufferBytesCount { get; }
		/// <summary>
		/// Доступна інформація про помилку останньої роботи
		/// </summary>
		Exception Exception { get; }
		/// <summary>
		/// Очистити інформацію про помилку
		/// </summary>
		void ClearException();
		/// <summary>
		/// Очистити вхідний буфер
		/// </summary>
		void DiscardInBuffer();
		/// <summary>
		/// Очистити вихідний буфер
		/// </summary>
		void DiscardOutBuffer();
		/// <summary>
		/// Очистити потоки даних
		/// </summary>
		void ClearStream();
		/// <summary>
		/// Унікальний ідентифікатор з`єднання
		/// </summary>
		/// <returns></returns>
		string GetConnectionPath();
		/// <summary>
		/// Запустити фізичну з`єднання
		/// </summary>
		/// <returns></returns>
		bool Open();
		/// <summary>
		/// Зкрити фізичне з`єднання
		/// </summary>
		/// <returns></returns>
		bool Close();

		/// <summary>
		/// Returns how many bytes were actually placed in the buffer, which may be fewer than
		/// count.
		/// </summary>
		int Read(byte[] buffer, int offset, int count);
		/// <summary>
		/// Non-throwing variant; the outcome comes from the return value, and bytesRead tells how
		/// many bytes arrived.
		/// </summary>
		bool TryRead(byte[] buffer, int offset, int count, out int bytesRead);
		byte[] Read(int length = 4096);

		void Write(byte[] buffer, int offset, int count);
		void Write(byte[] buffer);

		/// <summary>
		/// The nullable result lets an implementation report a failed or cancelled read without a
		/// byte count.
		/// </summary>
		Task<int?> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);
		Task<int?> WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);
	}
}
