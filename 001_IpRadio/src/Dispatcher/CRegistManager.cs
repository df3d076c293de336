/*
 * Decides when registration and authorization messages may be sent. It uses a stopwatch started by
 * Reset for the registration cycle and wall-clock time for the authorization interval. Callers
 * poll CheckRegist and CheckAuthorizationPeriod, send when either returns true, and report
 * outcomes through Registered and SetAuthorized, which raise OnEvent. CheckRegist drops a
 * registration after its timeout. A second stopwatch measures how long a request has been
 * outstanding.
 */
using System;
using System.Diagnostics;

using CyviLix;

namespace IpRadio.Dispatcher
{
  internal class CRegistManager
  {
    public enum Event
    {
      RegistError = 0,
      RegistOk,
      AuthError,
      AuthOk,
    }

    // 送信回数
    private readonly int registSendCount = 2;
    // 送信間隔(リトライ間隔)
    private int registRetryTime = 10000;
    // リトライ回数
    private int registRetryCount = 2;
    // 送信サンプリング
    private int registRegistTime = 60000;
    // 登録制限時間
    private int registTimeoutTime = 180000;

    // 認証送信間隔（識別情報を未受信）
    private TimeSpan authorizationPeriodShort = TimeSpan.FromMilliseconds(10000);
    // 認証送信間隔（識別情報を受信済）
    private TimeSpan authorizationPeriodLong = TimeSpan.FromMilliseconds(60000);
    // 最終送信時刻
    private DateTime authorizationLast = DateTime.Now;

    /// <summary>
    /// The elapsed milliseconds of this stopwatch are the time base for registStartTime and
    /// registCompleteTime. It runs only after Reset, so before that every time_now is 0.
    /// </summary>
    private Stopwatch timerSw = new Stopwatch();

    // Request送信タイムアウト時間
    private TimeSpan requestTimeoutTime = TimeSpan.FromSeconds(30);
    // Request送信タイムアウト計測用
    private Stopwatch timerRequestTimeout = new Stopwatch();

    public EventHandler<Event> OnEvent;

    public CRegistManager()
    {
    }

    // パラメータ設定
    public void Setup(int reg_time, int reg_retry_time, int reg_retry_cnt, int expire_time)
    {
      registRegistTime = reg_time;            // 登録開始サンプリング間隔タイマ
      registRetryTime = reg_retry_time;       // 登録リトライ間隔タイマ
      registRetryCount = reg_retry_cnt;       // 登録リトライ上限回数
      registTimeoutTime = expire_time;        // 登録タイムアウト

      // 送信回数０の時、タイムアウト計算に利用
      requestTimeoutTime = TimeSpan.FromMilliseconds(authorizationPeriodShort.Milliseconds * 3);      // 伝送リトライ間隔
      // After Setup, the request timeout never ends up below 30 seconds.
      if (requestTimeoutTime.TotalSeconds < 30) {
        requestTimeoutTime = TimeSpan.FromSeconds(30);
      }
    }

    // 未登録状態に設定し、タイマを再スタート
    public void Reset()
    {
      if (registCompleteTime != 0) {
        DBG.INFO("CRegistManager.Reset - Unregistered");
      }
      registCompleteTime = 0;
      registStartTime = 0;
      registCurrentSendCount = 0;
      registCurrentRetryCount = 0;

      // Stop followed by Start resumes the stopwatch without clearing it, so new times stay on the
      // same scale as earlier ones.
      timerSw.Stop();
      timerSw.Start();

      StopRequestSendTimer();
    }

    // 登録完了と設定
    public void Registered()
    {
      // 登録終了
      if (registCompleteTime == 0) {
        DBG.INFO("CRegistManager - Registered");
      }

      // Handlers run before registCompleteTime is updated, so IsRegistered inside a handler still
      // reports the previous state.
      OnEvent?.Invoke(this, Event.RegistOk);

      registCompleteTime = timerSw.ElapsedMilliseconds;
    }

    public bool IsRegistered()
    {
      return (registCompleteTime != 0);
    }

    // 認証完了設定
    public void SetAuthorized(bool authorized)
    {
      OnEvent?.Invoke(this, authorized ? Event.AuthOk : Event.AuthError);

      authorizedComplete = authorized;
    }


    private int registCurrentSendCount;
    private int registCurrentRetryCount;
    /// <summary>
    /// Zero means not registered. Any other value is the stopwatch time of the last Registered
    /// call.
    /// </summary>
    private long registCompleteTime;
    private long registStartTime;
    private bool authorizedComplete;

    // 認証済みか？
    public bool IsAuthorized()
    {
      return authorizedComplete;
    }

    // 認証タイマ確認
    public bool CheckAuthorizationPeriod()
    {
      bool fResult = false;
      if (IsAuthorized()) {
        // authorizationLast starts at construction time, so when not authorized the first check
        // returns true only after the short 10 s period.
        fResult = (DateTime.Now - authorizationLast >= authorizationPeriodLong);
      }
      else {
        fResult = (DateTime.Now - authorizationLast >= authorizationPeriodShort);
      }
      return fResult;
    }

    // 認証タイマの起点を現在時刻に更新
    public void UpdateAuthorizationPeriod()
    {
      authorizationLast = DateTime.Now;
    }

    // 送信回数取得
    public int GetSendCount()
    {
      return registSendCount;
    }

    // 現在の送信回数を設定
    public void SetCurrentSendCount(int count)
    {
      registCurrentSendCount = count;
    }

    // 送信回数のチェック
    public bool CheckRegist()
    {
      bool fResult = false;
      long time_now = timerSw.ElapsedMilliseconds;

      // While registered, nothing is sent within registRegistTime of registering. After that, a
      // new sending window opens once the current one is older than registRegistTime. After
      // registTimeoutTime the registration is dropped and RegistError is raised.
      if (registCompleteTime > 0) {
        if (time_now - registCompleteTime > registTimeoutTime) {
          DBG.INFO("CRegistManager.CheckRegist - Unregistered (timeout)");
          OnEvent?.Invoke(this, Event.RegistError);

          registCompleteTime = 0;
          registStartTime = 0;
        }
        else if (time_now - registCompleteTime > registRegistTime) {
          if (time_now - registStartTime > registRegistTime) {
            registStartTime = 0;
          }
        }
        else {
          return fResult;
        }
      }

      if (registStartTime == 0) {
        registStartTime = time_now;
        registCurrentSendCount = 0;
        registCurrentRetryCount = 0;
      }
      else if (time_now - registStartTime > registRegistTime) {
        registStartTime = time_now;
        registCurrentSendCount = 0;
        registCurrentRetryCount = 0;
      }

      // Retry タイマーのチェック
      if (time_now - registStartTime > registRetryTime * (registCurrentRetryCount + 1)) {
        registCurrentSendCount = 0;
        registCurrentRetryCount++;
      }

      // 送信可能かチェック
      if (registCurrentRetryCount < registRetryCount && registCurrentSendCount < registSendCount) {
        DBG.INFO(string.Format(
          "CRegistManager.Update - time={0}, Retry={1}, send={2}", 
          time_now, registCurrentRetryCount, registCurrentSendCount));

        fResult = true;
        registCurrentSendCount++;
      }

      return fResult;
    }

    public bool CheckRequestTimeout()
    {
      if (timerRequestTimeout.IsRunning
        && timerRequestTimeout.Elapsed > requestTimeoutTime) {

        return true;
      }

      return false;
    }

    public void StartRequestSendTimer()
    {
      // Start is skipped while the timer runs, so the timeout counts from the first start after
      // the last StopRequestSendTimer.
      if (!timerRequestTimeout.IsRunning) {
        timerRequestTimeout.Start();
      }
    }

    public void StopRequestSendTimer()
    {
      timerRequestTimeout.Reset();
    }
  }
}
