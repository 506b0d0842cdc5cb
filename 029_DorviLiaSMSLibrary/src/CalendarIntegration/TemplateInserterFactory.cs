/*
 * Chooses one of the injected template inserters by meeting type, scanning the injected sequence
 * on every call for the first instance of the matching class.
 */
using System.Collections.Generic;
using System.Linq;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

namespace DorviLia.SMS.Library.CalendarIntegration
{
	public class TemplateInserterFactory
	{
		private readonly IEnumerable<TemplateInserter> _templateInserters;

		public TemplateInserterFactory(IEnumerable<TemplateInserter> templateInserters)
		{
			_templateInserters = templateInserters;
		}

		/// <summary>
		/// Both Microsoft meeting types give the Teams inserter; any other type, or a missing
		/// inserter class, gives null.
		/// </summary>
		public TemplateInserter Create(BasicmeetingtypeEnum basicmeetingtype)
		{
			return basicmeetingtype switch
			{
				BasicmeetingtypeEnum.ZOOM => _templateInserters.OfType<ZoomTemplateInserter>().FirstOrDefault(),
				BasicmeetingtypeEnum.GOOGLE => _templateInserters.OfType<GoogleMeetTemplateInserter>().FirstOrDefault(),
				BasicmeetingtypeEnum.MICROSOFT => _templateInserters.OfType<TeamsTemplateInserter>().FirstOrDefault(),
				BasicmeetingtypeEnum.MICROSOFT_ZOOM => _templateInserters.OfType<TeamsTemplateInserter>().FirstOrDefault(),
				_ => null
			};
		}
	}
}
