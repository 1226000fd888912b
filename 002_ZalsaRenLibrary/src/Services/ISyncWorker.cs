/*
 * The background sync loop for the signed-in school: started after sign-in, stopped on logout,
 * on exit and while a restore from the server runs.
 */
namespace ZalsaRen.Library.Services;

public interface ISyncWorker
{
    void Start(long schoolId);
    void Stop();
}
