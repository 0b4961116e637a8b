/*
 * Declares asynchronous save, delete and per-thread listing operations for Message records.
 */
using PeldaTia.ClassLibrary.Models;

namespace PeldaTia.ClassLibrary.Services
{
    public interface IMessageService
    {
        Task SaveAsync(Message message);
        Task DeleteAsync(Message message);
        Task<List<Message>> GetListByThreadIdAsync(int ThreadId);
    }
}
