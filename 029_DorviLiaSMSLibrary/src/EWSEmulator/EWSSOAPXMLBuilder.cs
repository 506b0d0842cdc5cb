/*
 * Builds EWS-style SOAP response envelopes as strings from templates. FindItem lists item ids,
 * GetItem renders full calendar items, Subscribe and Unsubscribe return fixed acknowledgements,
 * and GetEvents reports per-item modified or deleted events. Each public Generate method fills its
 * template by string interpolation and calls private helpers for nested fragments, XML escaping
 * and UTC time formatting. No XML library is involved, so well-formedness depends on the templates
 * and on which values pass through escaping. The only instance state is RemindBeforeStartMin,
 * which is read while rendering GetItem responses; timestamps taken from DateTime.UtcNow differ
 * from call to call.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.SMS.Library.EWSEmulator {
    public class EWSSOAPXMLBuilder {

        /// <summary>
        /// Minutes written into ReminderMinutesBeforeStart of every GetItem calendar item. It is a
        /// public field, so a change affects all later GenerateGetItemsResponse calls on this
        /// instance, while ReminderIsSet is still written as false.
        /// </summary>
        public int RemindBeforeStartMin = 15;

        /// <summary>
        /// Returns a FindItem response in which TotalItemsInView is the number of entries in
        /// _Items.Response and RootFolder holds one CalendarItem id per entry, built by
        /// GenerateCalendarItemIds. _Items and its Response must be non-null, since Count is read
        /// directly.
        /// </summary>
        public string GenerateFindItemResponse(EWSAPIFindItemRequest _Items, int page) {
            int i = 1;
            int total = _Items.Response.Count;
            // With i fixed at 1, is_last_page evaluates to "true", so IncludesLastItemInRange
            // reports that this one view holds the whole list.
            string is_last_page = (i != 0) ? "true" : "false";

            string result = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:m=""http://schemas.microsoft.com/exchange/services/2006/messages"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">
    <s:Header>
        <t:ServerVersionInfo MajorVersion=""15"" MinorVersion=""1"" MajorBuildNumber=""669"" MinorBuildNumber=""32"" Version=""Exchange2007_SP1"" />
    </s:Header>
    <s:Body>
    <m:FindItemResponse>
        <m:ResponseMessages>
        <m:FindItemResponseMessage ResponseClass=""Success"">
            <m:ResponseCode>NoError</m:ResponseCode>
            <m:RootFolder TotalItemsInView=""{total}"" IncludesLastItemInRange=""{is_last_page}"">
                {GenerateCalendarItemIds(_Items)}
            </m:RootFolder>
        </m:FindItemResponseMessage>
        </m:ResponseMessages>
    </m:FindItemResponse>
    </s:Body>
</s:Envelope>";

            return result;
        }

        /// <summary>
        /// Builds the t:Items fragment with one CalendarItem per entry, in list order. The ItemId
        /// uses item.ID as written, whereas GenerateGetEventsResponse Base64-encodes ids. The
        /// ChangeKey is the entry's Hash() result.
        /// </summary>
        private string GenerateCalendarItemIds(EWSAPIFindItemRequest _Items) {
            var str = new System.Text.StringBuilder();

            // With zero entries an explicit empty element pair is still written, so RootFolder
            // always contains a t:Items element.
            if (_Items.Response.Count == 0) {
                str.AppendLine("<t:Items></t:Items>");
            }
            else {
                str.AppendLine("<t:Items>");
                foreach (var item in _Items.Response) {
                    var hash = item.Hash();

                    str.AppendLine($@"<t:CalendarItem>
							    <t:ItemId Id=""{item.ID}"" ChangeKey=""{hash}""/>
                             </t:CalendarItem>");
                }
                str.AppendLine("</t:Items>");
            }

            return str.ToString();
        }

        /// <summary>
        /// Returns a GetItem response with one full CalendarItem per transaction, built from each
        /// transaction's Response in list order. It is assembled as a fixed header, then the
        /// concatenated item bodies, then a fixed footer, so an empty list yields an empty m:Items
        /// element. Start and End must be parseable date strings and Organizer must be non-null;
        /// otherwise a helper throws and no response is produced.
        /// </summary>
        public string GenerateGetItemsResponse(List<EWSAPIGetItemRequest> transactions) {
            var result = @"<?xml version=""1.0"" encoding=""utf-8""?>
                                                        <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                                                        <s:Header>
	                                                        <h:ServerVersionInfo MajorVersion=""15"" MinorVersion=""1"" MajorBuildNumber=""669"" MinorBuildNumber=""32"" Version=""Exchange2007_SP1"" xmlns:h=""http://schemas.microsoft.com/exchange/services/2006/types"" xmlns=""http://schemas.microsoft.com/exchange/services/2006/types"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""/>
                                                        </s:Header>
	                                                        <s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
		                                                        <m:GetItemResponse xmlns:m=""http://schemas.microsoft.com/exchange/services/2006/messages"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">
			                                                        <m:ResponseMessages>
				                                                        <m:GetItemResponseMessage ResponseClass=""Success"">
					                                                        <m:ResponseCode>NoError</m:ResponseCode>
					                                                        <m:Items>";

            var body_builder = new System.Text.StringBuilder();

            foreach (var item in transactions) {
                // Like GenerateCalendarItemIds, this takes the ChangeKey from Hash() on the
                // response item.
                var hash = item.Response.Hash();

                // Subject, DisplayTo, Location and the organizer mailbox pass through
                // SecurityElement.Escape, which turns &, <, >, and both quote characters into
                // entities. The sent, created, reminder, start and reply times all come from Start
                // converted to UTC, while LastModifiedTime and DateTimeStamp use the moment of
                // this call. IsRecurring becomes "true" or "false" because bool.ToString() gives
                // "True"/"False" and ToLower lowers it. The Body carries DialinURI after
                // encodeToken and then addTokenCapsule. Item class, time zone, culture, rights and
                // several flags are fixed literals.
                var __src = $@"<t:CalendarItem>
							                            <t:ItemId Id=""{item.Response.ID}"" ChangeKey=""{hash}""/>
							                            <t:ParentFolderId Id=""AAMkADY4MGUzYzhmLTVhNzgtNDE4ZS1hNWU3LTc3ZDFjYWJlYmFhZQAuAAAAAACUEh6H/wmMQ6ijf7r1jUouAQB1ifzL0i0zTqe4ZLRx0PxMAAAAAAENAAA="" ChangeKey=""AQAAAA==""/>
							                            <t:ItemClass>IPM.Appointment</t:ItemClass>
							                            <t:Subject>{System.Security.SecurityElement.Escape(item.Response.Subject)}</t:Subject>
							                            <t:Sensitivity>Normal</t:Sensitivity>
							                            <t:Body BodyType=""Text"">\r\n\r\n{PolycomIntegrationManager.addTokenCapsule(PolycomIntegrationManager.encodeToken(item.Response.DialinURI))}</t:Body>
							                            <t:DateTimeReceived>2018-04-12T08:09:01Z</t:DateTimeReceived>
							                            <t:Size>##size##</t:Size>
							                            <t:Importance>Normal</t:Importance>
							                            <t:IsSubmitted>false</t:IsSubmitted>
							                            <t:IsDraft>false</t:IsDraft>
							                            <t:IsFromMe>false</t:IsFromMe>
							                            <t:IsResend>false</t:IsResend>
							                            <t:IsUnmodified>false</t:IsUnmodified>
							                            <t:DateTimeSent>{BuildPlcmFormattedTimeFromDateString(item.Response.Start)}</t:DateTimeSent>
							                            <t:DateTimeCreated>{BuildPlcmFormattedTimeFromDateString(item.Response.Start)}</t:DateTimeCreated>
							                            <t:ResponseObjects>
								                            <t:AcceptItem/>
								                            <t:TentativelyAcceptItem/>
								                            <t:DeclineItem/>
								                            <t:ReplyToItem/>
								                            <t:ReplyAllToItem/>
								                            <t:ForwardItem/>
							                            </t:ResponseObjects>
							                            <t:ReminderDueBy>{BuildPlcmFormattedTimeFromDateString(item.Response.Start)}</t:ReminderDueBy>
							                            <t:ReminderIsSet>false</t:ReminderIsSet>
							                            <t:ReminderMinutesBeforeStart>{this.RemindBeforeStartMin}</t:ReminderMinutesBeforeStart>
							                            <t:DisplayCc/>
							                            <t:DisplayTo>{System.Security.SecurityElement.Escape(ToEmailAddressString(item.Response.Organizer, item.Response.OrganizerEmail))}</t:DisplayTo>
							                            <t:HasAttachments>false</t:HasAttachments>
							                            <t:Culture>nb-NO</t:Culture>
							                            <t:EffectiveRights>
							                            <t:CreateAssociated>false</t:CreateAssociated>
							                            <t:CreateContents>false</t:CreateContents>
							                            <t:CreateHierarchy>false</t:CreateHierarchy>
							                            <t:Delete>true</t:Delete>
							                            <t:Modify>true</t:Modify>
							                            <t:Read>true</t:Read>
							                            </t:EffectiveRights>
							                            <t:LastModifiedName></t:LastModifiedName>
							                            <t:LastModifiedTime>{BuildPlcmFormattedTimeFromDateTime(DateTime.UtcNow)}</t:LastModifiedTime>
							                            <t:UID>{item.Response.ID}</t:UID>
							                            <t:DateTimeStamp>{BuildPlcmFormattedTimeFromDateTime(DateTime.UtcNow)}</t:DateTimeStamp>
							                            <t:Start>{BuildPlcmFormattedTimeFromDateString(item.Response.Start)}</t:Start>
							                            <t:End>{BuildPlcmFormattedTimeFromDateString(item.Response.End)}</t:End>
							                            <t:IsAllDayEvent>false</t:IsAllDayEvent>
							                            <t:LegacyFreeBusyStatus>Busy</t:LegacyFreeBusyStatus>
							                            <t:Location>{System.Security.SecurityElement.Escape(item.Response.DialinURI)}</t:Location>
							                            <t:IsMeeting>true</t:IsMeeting>
							                            <t:IsCancelled>false</t:IsCancelled>
							                            <t:IsRecurring>{item.Response.IsRecurring.ToString().ToLower()}</t:IsRecurring>
							                            <t:MeetingRequestWasSent>false</t:MeetingRequestWasSent>
							                            <t:IsResponseRequested>true</t:IsResponseRequested>
							                            <t:CalendarItemType>Single</t:CalendarItemType>
							                            <t:MyResponseType>Accept</t:MyResponseType>
							                            <t:Organizer>
								                            {AddOrganizer(item.Response.Organizer, item.Response.OrganizerEmail)}
							                            </t:Organizer>
							                            <t:RequiredAttendees>
                                                            {AddAttendees()}
							                            </t:RequiredAttendees>
							                            <t:Duration>PT1H</t:Duration>
							                            <t:TimeZone>(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna</t:TimeZone>
							                            <t:AppointmentReplyTime>{BuildPlcmFormattedTimeFromDateString(item.Response.Start)}</t:AppointmentReplyTime>
							                            <t:AppointmentSequenceNumber>0</t:AppointmentSequenceNumber>
							                            <t:AppointmentState>3</t:AppointmentState>
							                            <t:AllowNewTimeProposal>true</t:AllowNewTimeProposal>
							                            <t:IsOnlineMeeting>false</t:IsOnlineMeeting>

                                                        <t:OnlineMeetingExternalLink></t:OnlineMeetingExternalLink>
                                                        <t:OnlineMeetingConfLink></t:OnlineMeetingConfLink>
                                                        <t:UCMeetingSetting></t:UCMeetingSetting>
						                            </t:CalendarItem>";

                body_builder.Append(__src); //Add the inner item
            }

            string footer = @"</m:Items>
				        </m:GetItemResponseMessage>
			        </m:ResponseMessages>
		        </m:GetItemResponse>
	        </s:Body>
        </s:Envelope>";

            // The header ends inside an open m:Items element, so the footer must close exactly the
            // elements the header opened, in reverse order.
            result = result + body_builder.ToString() + footer;

            return result;
        }

        /// <summary>
        /// Returns a Subscribe response that echoes subscription_id and watermark as given. error
        /// fills ResponseCode and defaults to NoError, while ResponseClass is written as Success in
        /// every case.
        /// </summary>
        public string GenerateSubscribeResponse(string subscription_id, string watermark, string error = "NoError") {
            string result = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
	<s:Header>
		<h:ServerVersionInfo MajorVersion=""15"" MinorVersion=""20"" MajorBuildNumber=""1987"" MinorBuildNumber=""15"" xmlns:h=""http://schemas.microsoft.com/exchange/services/2006/types"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""/>
	</s:Header>
	<s:Body>
		<m:SubscribeResponse xmlns:m=""http://schemas.microsoft.com/exchange/services/2006/messages"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">
			<m:ResponseMessages>
				<m:SubscribeResponseMessage ResponseClass=""Success"">
					<m:ResponseCode>{error}</m:ResponseCode>
					<m:SubscriptionId>{subscription_id}</m:SubscriptionId>
					<m:Watermark>{watermark}</m:Watermark>
				</m:SubscribeResponseMessage>
			</m:ResponseMessages>
		</m:SubscribeResponse>
	</s:Body>
</s:Envelope>";

            return result;
        }

        /// <summary>
        /// Returns constant text that takes no subscription id, so every unsubscribe request gets
        /// the same acknowledgement.
        /// </summary>
        public string GenerateUnsubscribeResponse() {
            string result = @"<?xml version=""1.0"" encoding=""utf-8""?>
<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""
               xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
               xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <soap:Header>
    <t:ServerVersionInfo MajorVersion=""15"" MinorVersion=""20"" MajorBuildNumber=""1987"" MinorBuildNumber=""15"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"" />
  </soap:Header>
  <soap:Body>
    <UnsubscribeResponse xmlns:m=""http://schemas.microsoft.com/exchange/services/2006/messages"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"" xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages"">
      <m:ResponseMessages>
        <m:UnsubscribeResponseMessage ResponseClass=""Success"">
          <m:ResponseCode>NoError</m:ResponseCode>
        </m:UnsubscribeResponseMessage>
      </m:ResponseMessages>
    </UnsubscribeResponse>
  </soap:Body>
</soap:Envelope>";

            return result;
        }

        /// <summary>
        /// Returns a GetEvents response with one notification for subscription_id, whose events
        /// come from the local GenerateEvents. The local functions capture watermark, so
        /// PreviousWatermark and every event Watermark carry the same value that was passed in.
        /// MoreEvents is fixed at false.
        /// </summary>
        public string GenerateGetEventsResponse(EWSAPIFindItemRequest transaction, string subscription_id, string watermark, string error = "NoError") {
            string result = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
	<s:Header>
		<h:ServerVersionInfo MajorVersion=""15"" MinorVersion=""20"" MajorBuildNumber=""1987"" MinorBuildNumber=""15"" xmlns:h=""http://schemas.microsoft.com/exchange/services/2006/types"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""/>
	</s:Header>
	<s:Body>
		<m:GetEventsResponse xmlns:m=""http://schemas.microsoft.com/exchange/services/2006/messages"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">
			<m:ResponseMessages>
				<m:GetEventsResponseMessage ResponseClass=""Success"">
					<m:ResponseCode>{error}</m:ResponseCode>
					<m:Notification>
						<t:SubscriptionId>
							{subscription_id}
						</t:SubscriptionId>
						<t:PreviousWatermark>{watermark}</t:PreviousWatermark>
						<t:MoreEvents>false</t:MoreEvents>
						{GenerateEvents(transaction)}
					</m:Notification>
				</m:GetEventsResponseMessage>
			</m:ResponseMessages>
		</m:GetEventsResponse>
	</s:Body>
</s:Envelope>";

            // With no entries, a single StatusEvent carrying the watermark takes the place of item
            // events. Otherwise each entry is mapped by its MeetingState, and any state other than
            // Ok, SetToThePast or Delete writes nothing, so the output can be empty even when
            // entries exist.
            string GenerateEvents(EWSAPIFindItemRequest _Items) {
                var str = new System.Text.StringBuilder();

                if (_Items.Response.Count == 0) {
                    str.Append($"<t:StatusEvent><t:Watermark>{watermark}</t:Watermark></t:StatusEvent>");
                }
                else {
                    foreach (var item in _Items.Response) {
                        var hash = item.Hash();
                        // The id is Base64 of the UTF-8 bytes of item.ID; for example, the ID
                        // "abc" is sent as "YWJj".
                        var item_id = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(item.ID));
                        // SetToThePast is reported as a modification, so a meeting that drops out
                        // of the cache's incoming list yields a DeletedEvent only once its state
                        // has moved on to Delete.
                        if (item.MeetingState == TrioMeetingState.Ok || item.MeetingState == TrioMeetingState.SetToThePast) {
                            str.AppendLine(GenerateModifiedEvent(item_id, hash));
                        }
                        else if (item.MeetingState == TrioMeetingState.Delete) {
                            str.AppendLine(GenerateDeletedEvent(item_id, hash));
                        }
                    }
                }

                return str.ToString();
            }

            // Builds one ModifiedEvent with a fresh UTC TimeStamp per call and a fixed
            // ParentFolderId.
            string GenerateModifiedEvent(string id, string changekey) {
                string result = $@"<t:ModifiedEvent>
							<t:Watermark>{watermark}</t:Watermark>
							<t:TimeStamp>{BuildPlcmFormattedTimeFromDateTime(DateTime.UtcNow)}</t:TimeStamp>
							<t:ItemId Id=""{id}"" ChangeKey=""{changekey}""/>
							<t:ParentFolderId Id=""AAAhAG1lZXRpbmdyb29tbWFuYWdlckBzeW5lcmd5c2t5LmNvbQAuAAAAAACVbGNkxQ94QomVorsOLf0+AQCth6ISSSJ2ToBl8wK0dprtAAAAAAEOAAA="" ChangeKey=""AQAAAA==""/>
						</t:ModifiedEvent>";

                return result;
            }

            // This has the same layout as GenerateModifiedEvent under a DeletedEvent element, so a
            // field change in one template needs the same change in the other.
            string GenerateDeletedEvent(string id, string changekey) {
                string result = $@"<t:DeletedEvent>
							<t:Watermark>{watermark}</t:Watermark>
							<t:TimeStamp>{BuildPlcmFormattedTimeFromDateTime(DateTime.UtcNow)}</t:TimeStamp>
							<t:ItemId Id=""{id}"" ChangeKey=""{changekey}""/>
							<t:ParentFolderId Id=""AAAhAG1lZXRpbmdyb29tbWFuYWdlckBzeW5lcmd5c2t5LmNvbQAuAAAAAACVbGNkxQ94QomVorsOLf0+AQCth6ISSSJ2ToBl8wK0dprtAAAAAAEOAAA="" ChangeKey=""AQAAAA==""/>
						</t:DeletedEvent>";

                return result;
            }

            // The local functions are declared after the interpolated string that calls them,
            // which C# permits because local functions are in scope throughout the enclosing
            // method body.
            return result;
        }


        private string AddAttendees() {
            return "";
        }

        /// <summary>
        /// Picks the DisplayTo text: email when name is empty or only whitespace, otherwise name
        /// untrimmed. name must be non-null because Trim is called on it. A null email comes back
        /// null, which Escape keeps as null and interpolation writes as empty text.
        /// </summary>
        private string ToEmailAddressString(string name, string email) {
            if (string.IsNullOrEmpty(name.Trim())) {
                return email;
            }
            else {
                return name;
            }
        }

        /// <summary>
        /// A blank name together with a blank email produces the two not-found placeholders, and a
        /// blank name alone is replaced by email, so Name and EmailAddress then show the same text.
        /// Because of short-circuit evaluation, email is trimmed only when name is blank, so a null
        /// email with a non-blank name renders as empty, while a null name throws.
        /// </summary>
        private string AddOrganizer(string name, string email) {
            if (string.IsNullOrEmpty(name.Trim()) && string.IsNullOrEmpty(email.Trim())) {
                name = "Name not found";
                email = "Email not found";
            }
            else {
                if (string.IsNullOrEmpty(name.Trim())) {
                    name = email;
                }
            }

            string result = $@"<t:Mailbox>
									<t:Name>{System.Security.SecurityElement.Escape(name)}</t:Name>
									<t:EmailAddress>{System.Security.SecurityElement.Escape(email)}</t:EmailAddress>
									<t:RoutingType>SMTP</t:RoutingType>
								</t:Mailbox>";

            return result;
        }

        /// <summary>
        /// Parses with the current culture, treating text without an offset as UTC and converting
        /// text with an offset to UTC, then formats through BuildPlcmFormattedTimeFromDateTime. For
        /// example, a value ending in T10:00:00+02:00 comes out ending in T08:00:00Z, and T10:00:00
        /// with no offset comes out as T10:00:00Z. A null or unparseable string throws, which fails
        /// the whole response being built.
        /// </summary>
        private static string BuildPlcmFormattedTimeFromDateString(string _date) {
            return BuildPlcmFormattedTimeFromDateTime(
                DateTime.Parse(
                    _date, null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal
                ).ToUniversalTime()
            );
        }

        /// <summary>
        /// Utc values are kept as they are, while Local and Unspecified kinds are shifted from the
        /// machine's local zone by ToUniversalTime.
        /// </summary>
        private static string BuildPlcmFormattedTimeFromDateTime(System.DateTime _date) {
            var _utc = _date.ToUniversalTime();
            // Quoted separators make the dashes, colons, T and Z literal, so a culture's time
            // separator cannot change the output; fractions of a second are dropped.
            var dateFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";

            return _utc.ToString(dateFormat);
        }
    }
}
