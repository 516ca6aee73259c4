using System;
using Evsarix.Chat;

namespace Evsarix.Voice;

public enum CallState { Idle, Calling, Ringing, InCall }

/// <summary>
/// A voice call with the person at the other end, signalled over the chat channel. The caller
/// sends call{op:"request"} and may take it back with call{op:"cancel"}; the side that rings
/// answers with voice{on:true} or declines with voice{on:false}; in a call either side leaves
/// with voice{on:false}. The microphone runs only while in a call.
/// </summary>
public sealed class CallController
{
    private const string OpRequest = "request";
    private const string OpCancel = "cancel";

    private readonly object _gate = new();
    private readonly ChatSession _chat;
    private readonly VoiceCapture _mic;
    private CallState _state = CallState.Idle;
    private string? _callId;

    public CallController(ChatSession chat, VoiceCapture mic)
    {
        _chat = chat;
        _mic = mic;
        _chat.PeerCall += OnPeerCall;
        _chat.PeerVoiceChanged += OnPeerVoice;
    }

    public CallState State { get { lock (_gate) return _state; } }
    public bool Muted { get; private set; }
    /// <summary>The caller's name when the peer called; null when we called.</summary>
    public string? PeerName { get; private set; }
    public DateTime? ConnectedAtUtc { get; private set; }

    public event Action<CallState>? StateChanged;
    /// <summary>The peer is calling; the argument is their name.</summary>
    public event Action<string>? IncomingCall;
    /// <summary>A call or a ring is over; the argument says why.</summary>
    public event Action<string>? CallEnded;
    /// <summary>The microphone couldn't start; the call goes on, listen-only.</summary>
    public event Action<string>? MicError;

    /// <summary>
    /// Idle: calls the peer. Ringing: answers. False when the chat link is down or a call is
    /// already under way.
    /// </summary>
    public bool StartCall()
    {
        string id = Guid.NewGuid().ToString("N");
        bool answer;
        lock (_gate)
        {
            answer = _state == CallState.Ringing;
            if (answer)
                EnterCallLocked();
            else if (_state == CallState.Idle)
            {
                _callId = id;
                PeerName = null;
                _state = CallState.Calling;
            }
            else return false;
        }
        if (answer)
        {
            StateChanged?.Invoke(CallState.InCall);
            _chat.SendVoiceState(true);
            StartMic();
            return true;
        }
        StateChanged?.Invoke(CallState.Calling);
        if (_chat.SendCall(OpRequest, id)) return true;
        // Nothing went out, so there is nothing to take back from the peer.
        lock (_gate)
        {
            if (_state != CallState.Calling || _callId != id) return false;
            LeaveLocked();
        }
        StateChanged?.Invoke(CallState.Idle);
        return false;
    }

    /// <summary>Cancels our call, declines the peer's, or leaves the call.</summary>
    public void HangUp()
    {
        CallState was;
        string? id;
        lock (_gate)
        {
            if (_state == CallState.Idle) return;
            id = _callId;
            was = LeaveLocked();
        }
        if (was == CallState.Calling) _chat.SendCall(OpCancel, id!);
        else _chat.SendVoiceState(false);
        Ended(was switch
        {
            CallState.Calling => "Call cancelled",
            CallState.Ringing => "Call declined",
            _ => "Call ended",
        });
    }

    public void SetMuted(bool muted)
    {
        lock (_gate)
        {
            if (_state != CallState.InCall) return;
            Muted = muted;
        }
        _mic.Muted = muted;
    }

    /// <summary>The voice channel is gone: the call ends here without telling the peer.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            if (_state == CallState.Idle) return;
            LeaveLocked();
        }
        Ended("Call dropped: the connection was lost");
    }

    private void OnPeerCall(string op, string id, string name)
    {
        if (op == OpRequest)
        {
            CallState now;
            lock (_gate)
            {
                // Both sides called at once: each takes the other's request as the answer.
                if (_state == CallState.Calling)
                {
                    PeerName = name;
                    EnterCallLocked();
                }
                else if (_state == CallState.Idle)
                {
                    _callId = id;
                    PeerName = name;
                    _state = CallState.Ringing;
                }
                // Ringing or in a call already: a second call is not taken.
                else return;
                now = _state;
            }
            StateChanged?.Invoke(now);
            if (now == CallState.Ringing)
                IncomingCall?.Invoke(name);
            else
            {
                _chat.SendVoiceState(true);
                StartMic();
            }
        }
        else if (op == OpCancel)
        {
            string? caller;
            lock (_gate)
            {
                // Only the ringing call it names is taken back.
                if (_state != CallState.Ringing || _callId != id) return;
                caller = PeerName;
                LeaveLocked();
            }
            Ended("Missed call" + (string.IsNullOrEmpty(caller) ? "" : " from " + caller));
        }
    }

    private void OnPeerVoice(bool on)
    {
        CallState was;
        lock (_gate)
        {
            was = _state;
            if (on)
            {
                // The peer answered our call; at any other time it changes nothing.
                if (was != CallState.Calling) return;
                EnterCallLocked();
            }
            else
            {
                if (was is not (CallState.Calling or CallState.InCall)) return;
                LeaveLocked();
            }
        }
        if (on)
        {
            StateChanged?.Invoke(CallState.InCall);
            StartMic();
        }
        else Ended(was == CallState.Calling ? "Call declined" : "The other side hung up");
    }

    private void EnterCallLocked()
    {
        _state = CallState.InCall;
        ConnectedAtUtc = DateTime.UtcNow;
        Muted = false;
    }

    /// <summary>Back to Idle; returns the state it left.</summary>
    private CallState LeaveLocked()
    {
        var was = _state;
        _state = CallState.Idle;
        _callId = null;
        ConnectedAtUtc = null;
        Muted = false;
        return was;
    }

    private void Ended(string reason)
    {
        _mic.Stop();
        StateChanged?.Invoke(CallState.Idle);
        CallEnded?.Invoke(reason);
    }

    private void StartMic()
    {
        try
        {
            _mic.Muted = false;
            _mic.Start();
        }
        catch (Exception ex)
        {
            MicError?.Invoke("The microphone couldn't be opened: " + ex.Message);
        }
    }
}
