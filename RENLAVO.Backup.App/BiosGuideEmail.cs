/*
 * Sends a plain-text email to one recipient through the user's desktop mail client, using the
 * Simple MAPI send export. SendAsync checks the address and text, then runs the send on a
 * dedicated background STA thread and reports the outcome through the returned task. The native
 * call receives a hand-built Recipient block and a Message struct passed by reference. The default
 * sender resolves the client DLL from the registry on each call, loads it, calls it and unloads
 * it. A nonzero result code becomes a localized InvalidOperationException.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace RENLAVO.Backup.App;

internal static class BiosGuideEmail
{
	internal const uint SendFlags = 0x40001;

	/// <summary>
	/// Field order and types must match the native message layout, because the struct is passed by
	/// reference; with CharSet.Unicode the string fields go out as UTF-16 pointers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct Message
	{
		public uint Reserved;
		public string? Subject;
		public string? NoteText;
		public nint MessageType;
		public nint DateReceived;
		public nint ConversationId;
		public uint Flags;
		public nint Originator;
		public uint RecipientCount;
		public nint Recipients;
		public uint FileCount;
		public nint Files;
	}

	/// <summary>
	/// Marshalled by hand into unmanaged memory in SendAsync, so Address becomes a native string
	/// copy that only DestroyStructure releases.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct Recipient
	{
		public uint Reserved;
		public uint RecipientClass;
		public nint Name;
		public string Address;
		public uint EntryIdSize;
		public nint EntryId;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
	internal delegate uint SendMail(nuint session, nint owner, [In] ref Message message, uint flags, uint reserved);

	/// <summary>
	/// Uses the registry-resolved client; the other overload accepts any SendMail, so a different
	/// sender can be passed in.
	/// </summary>
	internal static Task SendAsync(string recipient, string subject, string plainText, nint owner = 0) =>
		SendAsync(recipient, subject, plainText, owner, SendWithRegisteredClient);

	internal static Task SendAsync(string recipient, string subject, string plainText, nint owner, SendMail send)
	{
		var to = recipient.Trim();
		if (to.Length is 0 or > 254 || recipient.Any(char.IsControl) || !System.Net.Mail.MailAddress.TryCreate(to, out var address)
			|| !string.Equals(address.Address, to, StringComparison.Ordinal) || address.DisplayName.Length != 0)
			throw new FormatException(BiosInstructions.Local("Enter one email address, such as name@example.com.", "Podaj jeden adres e-mail, np. nazwa@example.com.", "Введите один адрес, например name@example.com."));
		if (string.IsNullOrWhiteSpace(subject) || subject.Any(char.IsControl) || string.IsNullOrWhiteSpace(plainText) || plainText.Contains('\0'))
			throw new ArgumentException(BiosInstructions.Local("The email instructions are incomplete.", "Instrukcja do wysłania jest niekompletna.", "Инструкция для отправки неполна."));
		// Continuations run asynchronously so awaiting code does not resume on the short-lived STA
		// worker thread.
		var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		var thread = new Thread(() =>
		{
			try
			{
				var recipientData = new Recipient { RecipientClass = 1, Address = "SMTP:" + to };
				var recipientBlock = Marshal.AllocHGlobal(Marshal.SizeOf<Recipient>());
				try
				{
					// False because the block is freshly allocated and holds no earlier strings to
					// free.
					Marshal.StructureToPtr(recipientData, recipientBlock, false);
					try
					{
						var message = new Message
						{
							Subject = subject,
							NoteText = plainText.ReplaceLineEndings("\r\n"),
							Recipients = recipientBlock,
							RecipientCount = 1
						};
						var result = send(0, owner, ref message, SendFlags, 0);
						if (result != 0)
							throw Rejected(result);
					}
					finally
					{
						// Releases the marshalled Address string; it must run before FreeHGlobal,
						// which frees only the block itself.
						Marshal.DestroyStructure<Recipient>(recipientBlock);
					}
				}
				finally
				{
					Marshal.FreeHGlobal(recipientBlock);
				}
				// Completed only after both cleanups, so a finished task means the unmanaged
				// memory is already released.
				done.SetResult();
			}
			catch (Exception exception)
			{
				done.SetException(exception);
			}
		}) { IsBackground = true, Name = "RENLAVO Backup email" };
		// The apartment state can only be set before Start.
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		return done.Task;
	}

	/// <summary>
	/// Known codes get a specific message and all others the generic one; the raw code is appended,
	/// for example "(MAPI 14)".
	/// </summary>
	private static InvalidOperationException Rejected(uint result)
	{
		var reason = result switch
		{
			1 => BiosInstructions.Local("Email submission was canceled.", "Anulowano wysyłanie wiadomości.", "Отправка письма отменена."),
			14 or 15 or 21 or 25 => BiosInstructions.Local("Your mail app rejected the recipient. Check the address.", "Program pocztowy odrzucił adres odbiorcy. Sprawdź adres.", "Почтовая программа отклонила получателя. Проверьте адрес."),
			_ => BiosInstructions.Local("Your mail app did not accept the instructions. Open a desktop mail app such as Thunderbird, check its default sending account, and allow the send request.", "Program pocztowy nie przyjął instrukcji. Otwórz program pocztowy, np. Thunderbird, sprawdź domyślne konto nadawcy i zezwól na wysłanie wiadomości.", "Почтовая программа не приняла инструкцию. Откройте настольную почтовую программу, например Thunderbird, проверьте учётную запись для отправки и разрешите отправку.")
		};
		return new InvalidOperationException($"{reason} (MAPI {result})");
	}

	private static InvalidOperationException MissingClient(Exception? cause = null) =>
		new(BiosInstructions.Local("Set a desktop mail app such as Thunderbird as your default email client and configure a sending account.", "Ustaw program pocztowy, np. Thunderbird, jako domyślny i skonfiguruj w nim konto nadawcy.", "Назначьте настольную почтовую программу, например Thunderbird, программой по умолчанию и настройте учётную запись для отправки."), cause);

	/// <summary>
	/// Uses the per-user client only when it differs from the machine-wide one; otherwise, or when
	/// no per-user value exists, it returns mapi32.dll from the system directory.
	/// </summary>
	internal static string ProviderPath()
	{
		var current = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Clients\Mail", "", null) as string;
		var machine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\Mail", "", null) as string;
		if (!string.IsNullOrWhiteSpace(current) && !string.Equals(current, machine, StringComparison.OrdinalIgnoreCase))
		{
			// A name containing a separator could point the lookup below at a different registry
			// key, so it is refused.
			if (current.IndexOfAny(['\\', '/']) >= 0)
				throw MissingClient();
			// The DLL path must be absolute and must not be a UNC path beginning with two
			// backslashes.
			if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\Mail\" + current, "DLLPath", null) is not string dll
				|| !Path.IsPathFullyQualified(dll) || dll.StartsWith(@"\\", StringComparison.Ordinal))
				throw MissingClient();
			return dll;
		}
		return Path.Combine(Environment.SystemDirectory, "mapi32.dll");
	}

	private static uint SendWithRegisteredClient(nuint session, nint owner, ref Message message, uint flags, uint reserved)
	{
		nint module = 0;
		try
		{
			// Loaded per call and freed in finally, so nothing stays loaded between sends.
			module = NativeLibrary.Load(ProviderPath(), typeof(BiosGuideEmail).Assembly,
				DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32);
			var send = Marshal.GetDelegateForFunctionPointer<SendMail>(NativeLibrary.GetExport(module, "MAPISendMailW"));
			return send(session, owner, ref message, flags, reserved);
		}
		catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException
			or System.Security.SecurityException or UnauthorizedAccessException)
		{
			// Only these load and lookup failures are wrapped; MissingClient thrown by
			// ProviderPath and any other exception pass through unchanged.
			throw MissingClient(exception);
		}
		finally
		{
			if (module != 0)
				NativeLibrary.Free(module);
		}
	}
}
