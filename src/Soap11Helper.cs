/*
 * Dispatches SOAP 1.1 requests to .NET methods by reflection and builds SOAP envelopes for both
 * sides of a call. On the server path, every CallMethod variant funnels into
 * CallMethodWithImpersonationContextObserved. It reads the Body's first element as the method,
 * binds its child elements to parameters through XmlSerializer, invokes the method, and wraps the
 * result or the exception in a response or fault envelope. On the client path,
 * GenerateSoapRequestXml writes a request and ParseSoapResponseNode returns the response element
 * or throws the fault. All serializers come from one lock-guarded cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Security.Principal;


namespace GarmeTor
{
	/// <summary>
	/// All members are static; the only shared state is the serializer cache.
	/// </summary>
	public static class Soap11Helper
	{
		/// <summary>
		/// Calls a client compiled WSDL method on a given interface type. 
		/// 
		/// This is rather complicated to look at but it's actually easy to use: 
		///   e.g. 
		///		CallMethod(typeof(Mobile), "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><GetPersonSummary xmlns=\"http://tempuri.org/\"><name>Sam</name></GetPersonSummary></soap:Body></soap:Envelope>")
		///		=> 
		///		"<?xml version=\"1.0\" encoding=\"utf-8\"?>
		///		<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">
		///			<soap:Body>
		///				<GetPersonSummaryResponse xmlns=\"http://tempuri.org/\">
		///					<GetPersonSummaryResult>
		///						<PersonSummary>
		///							<Type>Person</Type>
		///							<Name>Sam</Name>
		///						</PersonSummary>
		///					</GetPersonSummaryResult>
		///				</GetPersonSummaryResponse>
		///			</soap:Body>
		///		</soap:Envelope>"
		/// </summary>
		/// <param name="soapServiceClass">A type that exposes methods for the service interface</param>
		/// <param name="xml">The SOAP formatted request</param>
		/// <returns>SOAP formatted response</returns>
		public static string CallMethod(Type soapServiceClass, string xml)
		{
			// Casts the Type to object so the general overload takes it through its Type branch.
			return CallMethod((object)soapServiceClass, xml);
		}

		/// <summary>
		/// Call a client compiled WSDL method on a given instance. 
		/// </summary>
		/// <param name="soapServiceClassDefinition">A type or instance that exposes methods for the service interface. The object must be serializable.</param>
		public static string CallMethod(object soapServiceClassDefinition, string xml)
		{
			return CallMethodWithImpersonationContextObserved(soapServiceClassDefinition, xml, null as WindowsImpersonationContext, null);
		}

		/// <summary>
		/// Call a client compiled WSDL method on a given instance. 
		/// </summary>
		/// <param name="soapServiceClassDefinition">A type or instance that exposes methods for the service interface. The object must be serializable.</param>
		public static string CallMethodObserved(object soapServiceClassDefinition, string xml, Action<Exception> observeException)
		{
			return CallMethodWithImpersonationContextObserved(soapServiceClassDefinition, xml, null as WindowsImpersonationContext, observeException);
		}

		/// <summary>
		/// Call a client compiled WSDL method on a given instance. 
		/// </summary>
		/// <param name="soapServiceClassDefinition">A type or instance that exposes methods for the service interface. The object must be serializable.</param>
		public static string CallMethodWithImpersonationContext(object soapServiceClassDefinition, string xml, WindowsImpersonationContext impersonationContext)
		{
			// The context replaces the invoked method's last argument; see the check before
			// invocation.
			return CallMethodWithImpersonationContextObserved(soapServiceClassDefinition, xml, impersonationContext, null);
		}

		/// <summary>
		/// Call a client compiled WSDL method on a given instance. 
		/// </summary>
		/// <param name="soapServiceClassDefinition">A type or instance that exposes methods for the service interface. The object must be serializable.</param>
		public static string CallMethodWithImpersonationContextObserved(object soapServiceClassDefinition, string xml, WindowsImpersonationContext impersonationContext, Action<Exception> observeException)
		{
			// Every exception thrown inside the try, including the argument checks, is turned into
			// a fault envelope by the catch blocks below. observeException, when given, receives
			// the underlying exception first.
			try
			{
				// SoapClientException marks the error as the caller's, and the outer catch turns
				// it into a soap:Client fault code.
				if (soapServiceClassDefinition == null) { throw new SoapClientException(new ArgumentNullException("soapServiceClassDefinition")); }
				if (xml == null) { throw new SoapClientException(new ArgumentNullException("xml")); }
				XPathNavigator soapEnvelope;
				// DTD processing is prohibited and no resolver is set, so the parser rejects a DTD
				// and loads no external resources.
				using (var textReader = new System.IO.StringReader(xml))
				using (var reader = new XmlTextReader(textReader)
				{
					DtdProcessing = DtdProcessing.Prohibit,
					XmlResolver = null
				})
				{
					soapEnvelope = new XPathDocument(reader).CreateNavigator();
				}

				var nsmgr = new XmlNamespaceManager(soapEnvelope.NameTable);
				nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
				var soapBodyNode = soapEnvelope.SelectSingleNode("soap:Envelope/soap:Body", nsmgr);
				// The first element inside Body names the method: its local name selects the
				// method, and its namespace URI becomes the namespace of the response.
				if (soapBodyNode.MoveToChild(XPathNodeType.Element))
				{
					var methodElementUri = soapBodyNode.NamespaceURI;
					var methodName = soapBodyNode.LocalName;
					Type type = null;
					// A Type is used directly. A Dictionary<string, string> maps the method
					// element's namespace URI to a type name, which Type.GetType resolves. Any
					// other argument is a client fault.
					if (soapServiceClassDefinition.GetType().IsInstanceOfType(typeof(Type)))
					{
						type = (Type)soapServiceClassDefinition;
					}
					else if (typeof(Dictionary<string, string>) == soapServiceClassDefinition.GetType())
					{
						string value;
						if (((Dictionary<string, string>)soapServiceClassDefinition).TryGetValue(methodElementUri, out value))
						{
							type = Type.GetType(value);
						}
						else
						{
							throw new SoapClientException(new ArgumentException("The URI '" + methodElementUri + "' is not recognized by the parameter!", "soapServiceClassDefinition"));
						}
					}
					else
					{
						throw new SoapClientException(new ArgumentException("The parameter is not of a supported type!", "soapServiceClassDefinition"));
					}


					// Methods declared on object and special-name methods, such as property
					// accessors, are treated as not found, so a request cannot call them.
					var methodInfo = type.GetMethod(methodName);
					if (methodInfo != null && (methodInfo.DeclaringType == typeof(object) || methodInfo.IsSpecialName))
					{
						methodInfo = null;
					}

					if (methodInfo != null)
					{
						var isVoidMethod = methodInfo.ReturnType == typeof(void);

						var parameterInfos = methodInfo.GetParameters();
						var args = new object[parameterInfos.Length];

						// Moves from the method element to its first child element, the first
						// candidate for a parameter.
						var hasParameterElements = soapBodyNode.MoveToChild(XPathNodeType.Element);
						int currentParam = 0;
						bool isFindingParam;
						bool isParamLadenNameMismatch = false;
						// Binds parameters by element local name, compared case-sensitively,
						// scanning forward from the current element; a match consumes that
						// element. For parameters (a, b) and elements <b/><a/>, a skips b and
						// matches a, which leaves no elements, so b is unbound. Elements that
						// match no parameter are ignored.
						foreach (var p in parameterInfos)
						{
							isFindingParam = false;
							if (isParamLadenNameMismatch)
							{
								hasParameterElements = soapBodyNode.MoveToFirst();
								isParamLadenNameMismatch = false;
							}

							while (!isFindingParam && hasParameterElements)
							{
								if (p.Name.Equals(soapBodyNode.LocalName, StringComparison.InvariantCulture))
								{
									args[currentParam] = FromXml(p.ParameterType, soapBodyNode.OuterXml, soapBodyNode.LocalName, soapBodyNode.NamespaceURI);
									currentParam++;
									hasParameterElements = soapBodyNode.MoveToNext();

									isFindingParam = true;
								}
								else
								{
									hasParameterElements = soapBodyNode.MoveToNext();
								}
							}

							// An unbound parameter makes the next parameter's scan restart at the
							// first sibling. The unbound parameter gets null if it is a reference
							// or Nullable<T> type; otherwise the call fails as a client fault.
							if (!isFindingParam)
							{
								isParamLadenNameMismatch = true;
								if (IsTypeNullable(p.ParameterType))
								{
									args[currentParam] = null;
									currentParam++;
								}
								else
								{
									throw new SoapClientException(new NotImplementedException("Too few parameters given!"));
								}
							}
						}

						// The impersonation context goes into the last argument slot. That slot
						// must still be null after binding, normally because the request had no
						// element for it.
						if (impersonationContext != null)
						{
							if (args[args.Length - 1] != null)
							{
								throw new SoapClientException(new Exception(string.Format("Expected last parameter to be null (reserved for impersonation context). Param: {0}", args[args.Length - 1])));
							}

							args[args.Length - 1] = impersonationContext;
						}

						try
						{
							// Instance methods run on a new instance created with the
							// parameterless constructor, one per request.
							var server = methodInfo.IsStatic ? null : Activator.CreateInstance(type);
							object returnValue = methodInfo.Invoke(server, args);

							return GenerateSoapResponseXml(methodElementUri, methodName, isVoidMethod, returnValue);
						}
						catch (TargetInvocationException targetInvocationException) when (targetInvocationException.InnerException != null)
						{
							// Reflection wraps the method's own exception; the inner exception is
							// the one observed and turned into a fault.
							if(observeException != null)
							{
								observeException(targetInvocationException.InnerException);
							}

							// Known exception types get their own fault. Anything else becomes a
							// soap:Server fault wrapping the inner exception.
							var methodInvokedSoapFaultMessageXml = TryGenerateMethodInvokedSoapFaultXml(methodName, targetInvocationException.InnerException);
							if (methodInvokedSoapFaultMessageXml != null)
							{
								return methodInvokedSoapFaultMessageXml;
							}
							return GenerateSoapFaultXml(targetInvocationException.InnerException, false);
						}
					}
					else
					{
						throw new SoapClientException(new NotImplementedException("Could not find method: " + methodName));
					}
				}
				else
				{
					throw new SoapClientException(new Exception("Invalid soap request!"));
				}
			}
			catch (SoapException sx)
			{
				if (observeException != null)
				{
					observeException(sx.InnerException);
				}
				// A SoapException keeps its own code, actor and detail. The observer gets its
				// inner exception, which may be null.
				return GenerateSoapFaultXml(sx);
			}
			catch (SoapClientException sex)
			{
				if (observeException != null)
				{
					observeException(sex.InnerException);
				}
				// Wrapped with a Client code. The faultstring walks the chain, e.g.
				// "System.Web.Services.Protocols.SoapException: Server was unable to process
				// request. ---> GarmeTor.Soap11Helper+SoapClientException:  --->
				// System.ArgumentNullException: ...".
				return GenerateSoapFaultXml(sex, true);
			}
			catch (Exception ex)
			{
				if (observeException != null)
				{
					observeException(ex);
				}
				return GenerateSoapFaultXml(ex, false);
			}
		}


		/// <summary>
		/// Returns null when the exception has no dedicated fault, so the caller falls back to a
		/// server fault. GarmeTorException supplies its own SoapException for the method name. An
		/// AggregateException holding exactly one inner exception is unwrapped recursively, so
		/// nested single-item aggregates reduce to the innermost exception.
		/// </summary>
		internal static string TryGenerateMethodInvokedSoapFaultXml(string methodName, Exception exception)
		{
			if (exception is GarmeTorException)
			{
				return GenerateSoapFaultXml((exception as GarmeTorException).CreateSoapException(methodName));
			}

			if (exception is SoapException)
			{
				return GenerateSoapFaultXml(exception as SoapException);
			}

			if (exception is AggregateException)
			{
				var aggregateException = exception as AggregateException;
				if (aggregateException.InnerExceptions.Count == 1)
				{
					return TryGenerateMethodInvokedSoapFaultXml(methodName, aggregateException.InnerExceptions[0]);
				}
			}

			return null;
		}

		

		/// <summary>
		/// Produces the same chain text as GenerateExceptionMessage, plus each level's stack trace,
		/// through the recursive overload below with a depth limit of 20.
		/// </summary>
		private static string GenerateExceptionMessageWithStack(Exception e)
		{
			var message = new StringBuilder();
			GenerateExceptionMessageWithStack(message, e, 0, 20);
			return message.ToString();
		}

		/// <summary>
		/// Writes "FullName: Message" for each exception in the InnerException chain, joined by "
		/// ---&gt; ". Depths 0 to 20 are written, so at most 21 exceptions appear; a deeper chain
		/// ends with the SKIPPED marker.
		/// </summary>
		private static string GenerateExceptionMessage(Exception e)
		{
			var message = new StringBuilder();
			var depth = 0;
			for (var current = e; current != null; current = current.InnerException, depth++)
			{
				if (depth > 0)
				{
					message.Append(" ---> ");
				}
				if (depth > 20)
				{
					message.Append("SKIPPED DEEPER INNER EXCEPTIONS <--- ");
					break;
				}
				message.Append(current.GetType().FullName);
				message.Append(": ");
				message.Append(current.Message);
			}
			return message.ToString();
		}

		/// <summary>
		/// Recurses before appending this exception's stack trace, so all the messages come first
		/// and the traces follow innermost first. With maxDepth 20, depths 0 to 20 are written and
		/// anything deeper is replaced by the SKIPPED marker.
		/// </summary>
		private static void GenerateExceptionMessageWithStack(StringBuilder ans, Exception e, int currentDepth, int maxDepth)
		{
			ans.Append(e.GetType().FullName);
			ans.Append(": ");
			ans.Append(e.Message);
			if (e.InnerException != null)
			{
				if (currentDepth < maxDepth)
				{
					ans.Append(" ---> ");
					GenerateExceptionMessageWithStack(ans, e.InnerException, currentDepth + 1, maxDepth);
				}
				else
				{
					ans.Append(" ---> SKIPPED DEEPER INNER EXCEPTIONS <--- ");
				}
			}

			if (!string.IsNullOrEmpty(e.StackTrace))
			{
				ans.Append(" \r\n");
				ans.Append(e.StackTrace);
				ans.Append(" \r\n   --- End of inner exception stack trace ---");
			}
		}



		/// <summary>
		/// Writes a &lt;methodNameResponse&gt; element in the request's namespace holding
		/// &lt;methodNameResult&gt;; for method Add that is AddResponse/AddResult. A void method or
		/// a null return value gets an empty Result element.
		/// </summary>
		private static string GenerateSoapResponseXml(string uri, string methodName, bool isVoid, object returnValue)
		{
			using (var xmlStream = new MemoryStream())
			using (var xml = new XmlTextWriter(xmlStream, System.Text.Encoding.UTF8))
			{
				xml.Formatting = Formatting.Indented;
				xml.Namespaces = true;

				// Write Envelope
				xml.WriteStartDocument();
				xml.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
				xml.WriteAttributeString("xmlns", "xsi", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema-instance");
				xml.WriteAttributeString("xmlns", "xsd", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema");

				// Write Body
				xml.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");

				// Write Response
				xml.WriteStartElement(methodName + "Response", uri);

				// Write Response.Result
				if (!isVoid && returnValue != null)
				{
					ToXml(xml, methodName + "Result", uri, returnValue);
				}
				else
				{
					xml.WriteStartElement(methodName + "Result", uri);
					xml.WriteEndElement();
				}

				// Write Response
				xml.WriteEndElement();

				// Write Body
				xml.WriteEndElement();

				// Write Envelope
				xml.WriteEndElement();

				xml.WriteEndDocument();

				xml.Flush();
				xmlStream.Seek(0, SeekOrigin.Begin);
				// StreamReader detects the UTF-8 preamble that Encoding.UTF8 writes, so the
				// returned string starts at the XML declaration.
				return new StreamReader(xmlStream).ReadToEnd();
			}
		}
		/// <summary>
		/// Serializes the given value to XML without its root node.
		/// </summary>
		private static string GenerateResultXml(object resultValue)
		{
			return ToXml(resultValue, false);
		}

		/// <summary>
		/// Splits name/value pairs into parallel arrays for the overload below; each Value is taken
		/// as a string.
		/// </summary>
		public static string GenerateSoapRequestXml(string uri, string methodName, SoapParameter[] soapParameters)
		{
			var paramNames = new string[soapParameters.Length];
			var paramValues = new string[soapParameters.Length];
			for(var i = 0; i < soapParameters.Length; i++)
			{
				var p = soapParameters[i];
				paramNames[i] = p.Name;
				paramValues[i] = p.Value;
			}

			return GenerateSoapRequestXml(uri, methodName, paramNames, paramValues);
		}
		/// <summary>
		/// Writes one element per name, in order, each in the uri namespace. A null value writes no
		/// element but still uses its slot; on the receiving side CallMethod binds that parameter
		/// to null if it is nullable. The two arrays must be the same length: extra names throw
		/// "Too few parameters", extra values "Too many".
		/// </summary>
		public static string GenerateSoapRequestXml(string uri, string methodName, string[] paramNames, object[] paramValues)
		{
			using (var xmlStream = new MemoryStream())
			using (var xml = new XmlTextWriter(xmlStream, System.Text.Encoding.UTF8))
			{
				xml.Formatting = Formatting.Indented;
				xml.Namespaces = true;

				// Write Envelope
				xml.WriteStartDocument();
				xml.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
				xml.WriteAttributeString("xmlns", "xsi", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema-instance");
				xml.WriteAttributeString("xmlns", "xsd", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema");

				// Write Body
				xml.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");

				// Write Method
				xml.WriteStartElement(methodName, uri);

				// write Parameters
				int currentParam = 0;
				foreach (var paramName in paramNames)
				{
					if (currentParam < paramValues.Length)
					{
						var p = paramValues[currentParam];
						if (p != null)
						{
							ToXml(xml, paramName, uri, p);
						}
						currentParam++;
					}
					else
					{
						throw new Exception("Too few parameters specified!");
					}
				}

				if (currentParam < paramValues.Length)
				{
					throw new Exception("Too many parameters specified!");
				}

				// Write Method
				xml.WriteEndElement();

				// Write Body
				xml.WriteEndElement();

				// Write Envelope
				xml.WriteEndElement();

				xml.WriteEndDocument();

				xml.Flush();
				xmlStream.Seek(0, SeekOrigin.Begin);
				return new StreamReader(xmlStream).ReadToEnd();
			}
		}

		/// <summary>
		/// Wraps any exception in a SoapException with a fixed message and a Client or Server fault
		/// code.
		/// </summary>
		private static string GenerateSoapFaultXml(Exception wrapException, bool isClientFault)
		{
			return GenerateSoapFaultXml(new SoapException("Server was unable to process request.", isClientFault ? SoapException.ClientFaultCode : SoapException.ServerFaultCode, wrapException));
		}

		private static string GenerateSoapFaultXml(SoapException soapException)
		{
			// The faultstring is the whole exception chain as text, starting with the
			// SoapException's own message.
			return GenerateSoapFaultXml(soapException.Code, GenerateExceptionMessage(soapException), soapException.Actor, soapException.Detail);
		}

		public static string GenerateSoapFaultXml(XmlQualifiedName faultcode, string faultstring, string faultactor, XmlNode detail)
		{
			using (var xmlStream = new MemoryStream())
			using (var xml = new XmlTextWriter(xmlStream, System.Text.Encoding.UTF8))
			{
				xml.Formatting = Formatting.Indented;
				xml.Namespaces = true;

				// Write Envelope
				xml.WriteStartDocument();
				xml.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
				xml.WriteAttributeString("xmlns", "xsi", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema-instance");
				xml.WriteAttributeString("xmlns", "xsd", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema");

				// Resolve fault code
				string faultCodeString;
				// Maps the code's namespace to the prefixes declared on the envelope, so
				// SoapException.ServerFaultCode becomes "soap:Server". Any other namespace is
				// written in full: "urn:x" with name "Code" gives "urn:x:Code".
				// CreateSoapFaultException splits that at the last colon back into namespace
				// "urn:x" and name "Code".
				if (faultcode != null)
				{
					if (!string.IsNullOrEmpty(faultcode.Namespace))
					{
						switch (faultcode.Namespace)
						{
							case "http://schemas.xmlsoap.org/soap/envelope/":
								faultCodeString = "soap:" + faultcode.Name;
								break;
							case "http://www.w3.org/2001/XMLSchema-instance":
								faultCodeString = "xsi:" + faultcode.Name;
								break;
							case "http://www.w3.org/2001/XMLSchema":
								faultCodeString = "xsd:" + faultcode.Name;
								break;
							default:
								faultCodeString = faultcode.Namespace + ":" + faultcode.Name;
								break;
						}
					}
					else
					{
						faultCodeString = faultcode.Name;
					}
				}
				else
				{
					faultCodeString = null;
				}

				// Write Body
				xml.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
				xml.WriteStartElement("Fault", "http://schemas.xmlsoap.org/soap/envelope/");
				// faultcode, faultstring and faultactor are each left out when null; detail is
				// copied as given, or written as an empty element.
				if (faultCodeString != null)
				{
					xml.WriteElementString("faultcode", faultCodeString);
				}

				if (faultstring != null)
				{
					xml.WriteElementString("faultstring", faultstring);
				}

				if (faultactor != null)
				{
					xml.WriteElementString("faultactor", faultactor);
				}

				if (detail != null)
				{
					detail.WriteTo(xml);
				}
				else
				{
					xml.WriteStartElement("detail");
					xml.WriteEndElement();
				}

				// Write Fault
				xml.WriteEndElement();

				// Write Body
				xml.WriteEndElement();

				// Write Envelope
				xml.WriteEndElement();

				xml.WriteEndDocument();

				xml.Flush();
				xmlStream.Seek(0, SeekOrigin.Begin);
				return new StreamReader(xmlStream).ReadToEnd();
			}
		}

		/// <summary>
		/// The "//" paths search the whole document the node belongs to and take the first match,
		/// not just this node's subtree.
		/// </summary>
		public static Exception CreateSoapFaultException(XmlNode soapFaultNode)
		{
			var faultString = soapFaultNode.SelectSingleNode("//faultstring");
			var faultstring = faultString != null ? faultString.InnerText : null;
			var faultCode = soapFaultNode.SelectSingleNode("//faultcode");
			XmlQualifiedName faultcode;
			if (faultCode != null)
			{
				if (!string.IsNullOrEmpty(faultCode.InnerText))
				{
					// A prefix is resolved against the namespaces in scope on the fault node; if
					// it resolves to nothing, the prefix text itself becomes the namespace. A code
					// without a colon gets no namespace, and an empty or missing code gives null.
					var indexOfLastColon = faultCode.InnerText.LastIndexOf(':');
					if (indexOfLastColon != -1)
					{
						var prefix = faultCode.InnerText.Substring(0, indexOfLastColon);
						string ns = soapFaultNode.GetNamespaceOfPrefix(prefix);
						if (string.IsNullOrEmpty(ns)) ns = prefix;
						faultcode = new XmlQualifiedName(faultCode.InnerText.Substring(indexOfLastColon + 1), ns);
					}
					else
					{
						faultcode = new XmlQualifiedName(faultCode.InnerText);
					}
				}
				else
				{
					faultcode = null;
				}
			}
			else
			{
				faultcode = null;
			}

			var faultActor = soapFaultNode.SelectSingleNode("//faultactor");
			var faultactor = faultActor != null ? faultActor.InnerText : null;
			var detailNode = soapFaultNode.SelectSingleNode("//detail");

			return new SoapException(faultstring, faultcode, faultactor, detailNode);
		}

		/// <summary>
		/// Tags request errors so the outer catch emits a Client fault. Its message is empty, so
		/// its link in the faultstring carries only the type name.
		/// </summary>
		internal class SoapClientException : Exception
		{
			public SoapClientException(Exception innerException)
				: base("", innerException)
			{
			}
		}

		/// <summary>
		/// True for reference types and Nullable&lt;T&gt;: string and int? qualify, int does not.
		/// Decides whether a missing parameter may be bound to null and whether a serializer root
		/// accepts nil.
		/// </summary>
		private static bool IsTypeNullable(Type t)
		{
			if (!t.IsValueType || // ref-type
			   (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))) // Nullable<T>
			{
				return true; // is nullable 
			}
			else
			{
				return false; // not nullable
			}
		}

		public static XmlNode ParseSoapResponseNode(string responseXml, string uri, string methodName)
		{
			return ParseSoapResponseNode(responseXml, uri, methodName, false);
		}

		/// <summary>
		/// Returns the &lt;methodNameResponse&gt; element in the uri namespace (e.g. r:AddResponse
		/// for method Add), or null if the body has none. A soap:Fault in the body is thrown as a
		/// SoapException instead.
		/// </summary>
		public static XmlNode ParseSoapResponseNode(string responseXml, string uri, string methodName, bool preserveWhiteSpace)
		{
			var doc = new XmlDocument()
			{
				PreserveWhitespace = preserveWhiteSpace,
				XmlResolver = null
			};

			doc.LoadXml(responseXml);

			var nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
			nsmgr.AddNamespace("r", uri);

			var faultNode = doc.SelectSingleNode("soap:Envelope/soap:Body/soap:Fault", nsmgr);
			if (faultNode == null)
			{
				return doc.SelectSingleNode("soap:Envelope/soap:Body/r:" + methodName + "Response", nsmgr);
			}
			else
			{
				throw CreateSoapFaultException(faultNode);
			}
		}

		/// <summary>
		/// xml must be a single element whose name and namespace equal rootElementName and
		/// namespaceURI, because the serializer is built for exactly that root.
		/// </summary>
		public static object FromXml(Type returnType, string xml, string rootElementName, string namespaceURI)
		{
			using (var xmlReader = new StringReader(xml))
			using (var reader = new XmlTextReader(xmlReader)
			{
				DtdProcessing = DtdProcessing.Prohibit,
				XmlResolver = null
			})
			{
				return GetXmlSerializer(returnType, rootElementName, namespaceURI).Deserialize(reader);
			}
		}

		/// <summary>
		/// Root name and namespace are taken from the node itself, and only the node's subtree is
		/// read.
		/// </summary>
		public static object FromXml(Type returnType, XmlNode xml)
		{
			return GetXmlSerializer(returnType, xml.Name, xml.NamespaceURI).Deserialize(xml.CreateNavigator().ReadSubtree());
		}

		public static T FromXml<T>(XmlNode xml)
		{
			return (T)FromXml(typeof(T), xml);
		}

		/// <summary>
		/// Returns a new or cached XmlSerializer for a given type, root node name and namespace.
		/// Soap doesn't provide any namespace guarentees for serialization or deserialization so we must provide a root node name and a namespace to make sure rules for these scenarios are generated
		/// </summary>
		static Dictionary<string, XmlSerializer> _serializers = new Dictionary<string, XmlSerializer>();
		/// <summary>
		/// Guards both lookups and inserts, since Dictionary does not support concurrent writers.
		/// Construction also happens under the lock, so each key is built only once.
		/// </summary>
		static readonly object _serializersLock = new object();
		
		public static XmlSerializer GetXmlSerializer(Type forType, string rootNodeName, string namespaceURI)
		{
			// The key joins the type's assembly-qualified name with the root name and namespace,
			// so one type used under different elements gets separate serializers.
			var cacheKey = forType.AssemblyQualifiedName + "-" + rootNodeName + "-" + namespaceURI;
			XmlSerializer ans;
			lock (_serializersLock)
			{
				if (!_serializers.TryGetValue(cacheKey, out ans))
				{
					var xmlRoot = new XmlRootAttribute(rootNodeName);
					xmlRoot.ElementName = rootNodeName;
					xmlRoot.Namespace = namespaceURI;
					// IsNullable lets a null reference or a null Nullable<T> value round-trip as
					// an xsi:nil root.
					xmlRoot.IsNullable = IsTypeNullable(forType);

					// namespaceURI also acts as the default namespace for the type's members.
					ans = new XmlSerializer(forType, null, new Type[] { }, xmlRoot, namespaceURI);

					_serializers[cacheKey] = ans;
				}
			}

			return ans;
		}

		/// <summary>
		/// Keyed by the assembly-qualified name alone; these serializers use the type's default
		/// root.
		/// </summary>
		public static XmlSerializer GetXmlSerializer(Type forType)
		{
			var cacheKey = forType.AssemblyQualifiedName;
			XmlSerializer ans;
			lock(_serializersLock)
			{
				if (!_serializers.TryGetValue(cacheKey, out ans))
				{
					ans = new XmlSerializer(forType);
					_serializers[cacheKey] = ans;
				}
			}

			return ans;
		}

		/// <summary>
		/// value must not be null. Its runtime type, not a declared type, picks the serializer,
		/// which is why callers skip null values.
		/// </summary>
		public static void ToXml(XmlWriter outputToXml, string rootNodeName, string namespaceURI, object value)
		{
			GetXmlSerializer(value.GetType(), rootNodeName, namespaceURI).Serialize(outputToXml, value);
		}

		/// <summary>
		/// Serializes with the type's default root, parses the output again, and returns the root
		/// element either with its own tags or as its content only. For a root
		/// &lt;Item&gt;&lt;Id&gt;5&lt;/Id&gt;&lt;/Item&gt;, false returns &lt;Id&gt;5&lt;/Id&gt;.
		/// </summary>
		public static string ToXml(object value, bool includeRootNode)
		{
			using (var memoryStream = new MemoryStream())
			{
				GetXmlSerializer(value.GetType()).Serialize(memoryStream, value);
				memoryStream.Flush();
				memoryStream.Seek(0, SeekOrigin.Begin);

				var navigator = new XPathDocument(memoryStream).CreateNavigator();
				if (navigator.MoveToChild(XPathNodeType.Element))
				{
					if (includeRootNode)
					{
						return navigator.OuterXml;
					}
					else
					{
						return navigator.InnerXml;
					}
				}
				else
				{
					throw new Exception("Could not generate result soap xml!");
				}
			}
		}

		/// <summary>
		/// Gets the Soap method name from the SOAPAction header of an HTTP request, i.e. the last segment of the action URL
		/// </summary>
		/// <param name="request">HTTP request</param>
		/// <returns>The method name</returns>
		public static string GetMethodNameFromRequest(HttpListenerRequest request)
		{
			// A null request, header collection or SOAPAction header yields null; surrounding
			// quotes are stripped before parsing.
			return GetMethodNameFromSoapUrl(request?.Headers?["SOAPAction"]?.Trim('\"'));
		}

		/// <summary>
		/// Gets the method name from a Soap action URL, i.e. its last segment
		/// </summary>
		public static string GetMethodNameFromSoapUrl(string url)
		{
			url = url?.TrimEnd(new char[] { '/', ' ' });
			if (!string.IsNullOrWhiteSpace(url))
			{
				var methodUri = new Uri(url);
				if (methodUri != null && methodUri.Segments != null)
				{
					return methodUri.Segments[methodUri.Segments.Length - 1];
				}
			}
			return null;
		}
	}
}
