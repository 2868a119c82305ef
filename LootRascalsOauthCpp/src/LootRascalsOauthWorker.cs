/*
 * Wraps a Server so native callers can start Google or Facebook sign-in, cancel it and poll its
 * state as byte-sized booleans. It also owns two natively allocated string objects: the
 * constructor allocates and initializes both, and Dispose(true) frees them through ReleaseStrings.
 */
using System;
using LootRascalsOauth;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LootRascalsOauthCpp {
public unsafe class LootRascalsOauthWorker : IDisposable {
	Server server;
	std.@string *stdCode;
	std.@string *stdUri;

	public LootRascalsOauthWorker() {
		server = new Server();

		// Allocates 24 bytes; if this returns null, the field stays null, which ReleaseStrings
		// skips.
		var code = (std.@string*)Module1.@new(24u);
		bool codeReady = false;
		try {
			if (code != null) {
				code->size = 0;
				code->capacity = 0;
				Module1.Tidy(code, false, 0u);
			}
			codeReady = true;
		} finally {
			// The ready flag is set only after initialization, so an exception from Tidy deletes
			// the memory instead of leaking it.
			if (!codeReady)
				Module1.delete(code);
		}
		stdCode = code;

		var uri = (std.@string*)Module1.@new(24u);
		bool uriReady = false;
		try {
			if (uri != null) {
				uri->size = 0;
				uri->capacity = 0;
				Module1.Tidy(uri, false, 0u);
			}
			uriReady = true;
		} finally {
			if (!uriReady)
				Module1.delete(uri);
		}
		stdUri = uri;
	}

	/// <summary>
	/// Null fields are skipped, and each string is tidied before its memory is deleted and its field nulled.
	/// </summary>
	void ReleaseStrings() {
		if (stdCode != null) {
			Module1.Tidy(stdCode, true, 0u);
			Module1.delete(stdCode);
			stdCode = null;
		}
		if (stdUri != null) {
			Module1.Tidy(stdUri, true, 0u);
			Module1.delete(stdUri);
			stdUri = null;
		}
	}

	public void DoGoogleAuth() {
		server.DoGoogleAuth();
	}

	public void DoFacebookAuth() {
		server.DoFacebookAuth();
	}

	public void CancelAuth() {
		server.CancelAuth();
	}

	/// <summary>
	/// U1 marshals the result as a single byte.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsAuthComplete() {
		// Each check tests one state, so while sign-in is pending all three return false.
		return server.State==Server.EState.STATE_SUCCESS;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsAuthFailed() {
		return server.State==Server.EState.STATE_FAIL;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsAuthCancelled() {
		return server.State==Server.EState.STATE_CANCELLED;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
		// The strings are freed only on an explicit Dispose call.
		if (disposing)
			ReleaseStrings();
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
}
