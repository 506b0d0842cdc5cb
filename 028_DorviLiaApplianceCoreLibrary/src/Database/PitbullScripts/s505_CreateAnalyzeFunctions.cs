/*
 * Creates three PL/pgSQL functions in the synergypitbull schema as repeatable migration 505. One
 * gives a punctuality score for a booked meeting, one gives a great-circle distance in kilometres,
 * and a third is a variant of the distance function that takes text coordinates. The two SQL
 * strings are joined in the constructor into Query, which Script returns. Each function is dropped
 * by name before it is recreated, so a rerun can also replace a definition whose return type
 * changed, which CREATE OR REPLACE alone cannot do.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.PitbullScripts
{
    public class s505_CreateAnalyzeFunctions : SimpleScriptBase
    {
        /// <summary>
        /// Set once by the constructor to the combined SQL of both scripts.
        /// </summary>
        private string Query = null;

        /// <summary>
        /// Presence and video starts merge via LEAST and ends via GREATEST; both ignore NULLs, so
        /// one source suffices. Minute gaps from the booking (negative means early) are scored.
        /// Start: 100 from 1 early to 5 late, falling 25 per earlier minute and 10 per later
        /// minute, down to 0. End: 100 from 8 early to on time, 20 less per late minute, 90 at 9–10
        /// early, then 10 less per minute to 0 beyond 18 early. The result is FLOOR(0.8*start +
        /// 0.2*end), or NULL without an activity start. Example: 3 late (100) and ending 2 late
        /// (60) gives 92.
        /// </summary>
        protected string CultureScoreScript => @"DROP FUNCTION IF EXISTS synergypitbull.GetCultureMeetingScore;
CREATE OR REPLACE FUNCTION synergypitbull.GetCultureMeetingScore(  bookingstart TIMESTAMPTZ, bookingend TIMESTAMPTZ,
                                                    presencestart TIMESTAMPTZ, presenceend TIMESTAMPTZ,
                                                    videostart TIMESTAMPTZ, videoend TIMESTAMPTZ) RETURNS INT AS $$
DECLARE
    activitystart   TIMESTAMP;
    activityend     TIMESTAMP;
    startgapminutes INT;
    endgapminutes   INT;
    startscore      INT;
    endscore        INT;    
BEGIN

    --RAISE NOTICE 'GetCultureMeetingScore', startDate, endDate;  
    RAISE NOTICE 'bookingstart, bookingend : % %', bookingstart, bookingend;  
    

    activitystart = LEAST(presencestart, videostart);
    activityend = GREATEST(presenceend, videoend);

    if (activitystart IS NOT NULL AND activitystart IS NOT NULL) THEN

            startgapminutes = EXTRACT(EPOCH FROM (activitystart - bookingstart))/60;
            endgapminutes = EXTRACT(EPOCH FROM (activityend - bookingend))/60;

            -- start score
            startscore =    CASE 
                                WHEN startgapminutes <= -5 THEN 0
                                WHEN startgapminutes = -4 THEN 25
                                WHEN startgapminutes = -3 THEN 50
                                WHEN startgapminutes = -2 THEN 75
                                WHEN startgapminutes = -1 THEN 100
                                WHEN startgapminutes = 0 THEN 100
                                WHEN startgapminutes = 1 THEN 100
                                WHEN startgapminutes = 2 THEN 100
                                WHEN startgapminutes = 3 THEN 100
                                WHEN startgapminutes = 4 THEN 100
                                WHEN startgapminutes = 5 THEN 100
                                WHEN startgapminutes = 6 THEN 90
                                WHEN startgapminutes = 7 THEN 80
                                WHEN startgapminutes = 8 THEN 70
                                WHEN startgapminutes = 9 THEN 60
                                WHEN startgapminutes = 10 THEN 50
                                WHEN startgapminutes = 11 THEN 40
                                WHEN startgapminutes = 12 THEN 30
                                WHEN startgapminutes = 13 THEN 20
                                WHEN startgapminutes = 14 THEN 10
                                WHEN startgapminutes >= 15 THEN 0
                            END;

            -- end score
            endscore =      CASE 
                                WHEN endgapminutes < -18 THEN 0
                                WHEN endgapminutes = -18 THEN 10
                                WHEN endgapminutes = -17 THEN 20
                                WHEN endgapminutes = -16 THEN 30
                                WHEN endgapminutes = -15 THEN 40
                                WHEN endgapminutes = -14 THEN 50
                                WHEN endgapminutes = -13 THEN 60
                                WHEN endgapminutes = -12 THEN 70
                                WHEN endgapminutes = -11 THEN 80
                                WHEN endgapminutes = -10 THEN 90
                                WHEN endgapminutes = -9 THEN 90
                                WHEN endgapminutes = -8 THEN 100
                                WHEN endgapminutes = -7 THEN 100
                                WHEN endgapminutes = -6 THEN 100
                                WHEN endgapminutes = -5 THEN 100
                                WHEN endgapminutes = -4 THEN 100
                                WHEN endgapminutes = -3 THEN 100
                                WHEN endgapminutes = -2 THEN 100
                                WHEN endgapminutes = -1 THEN 100
                                WHEN endgapminutes = 0 THEN 100
                                WHEN endgapminutes = 1 THEN 80
                                WHEN endgapminutes = 2 THEN 60
                                WHEN endgapminutes = 3 THEN 40
                                WHEN endgapminutes = 4 THEN 20
                                WHEN endgapminutes >= 5 THEN 0
                            END;

        RETURN FLOOR(startscore*0.8 + endscore*0.2); -- weight things
    ELSE
        RETURN NULL;
    END IF;    

END;

$$ LANGUAGE plpgsql;";
        /// <summary>
        /// Haversine great-circle distance. Degrees become radians via pi()/180, R is in metres,
        /// and dividing R*C by 1000 yields kilometres. Example: (0,0) to (0,1) gives A ≈ 7.615e-5
        /// and C ≈ 0.017453, so 6371000 × C / 1000 ≈ 111.2 km. The Single variant splits each text
        /// argument at the comma into latitude, then longitude (e.g. '0,1'). Assigning each part
        /// converts it to double precision before the call is delegated.
        /// </summary>
        protected string GeoCalcScript => @"DROP FUNCTION IF EXISTS synergypitbull.CalculateDistanceBetweenLocationsKM;
CREATE OR REPLACE FUNCTION synergypitbull.CalculateDistanceBetweenLocationsKM( fromlat DOUBLE PRECISION, fromlong DOUBLE PRECISION,
                                                                tolat DOUBLE PRECISION, tolong DOUBLE PRECISION)
                                                                RETURNS DOUBLE PRECISION AS $$
DECLARE
    lat1    DOUBLE PRECISION;
    lat2    DOUBLE PRECISION;
    deltalat DOUBLE PRECISION;
    deltalon   DOUBLE PRECISION;
    R      DOUBLE PRECISION;
    A DOUBLE PRECISION;
    C DOUBLE PRECISION;
BEGIN

    R = 6371000;
    lat1 = (pi() * fromlat / 180.0) ;
    lat2 = (pi() * tolat / 180.0);
    deltalat = (pi() * (tolat - fromlat) / 180.0);
    deltalon = (pi() * (tolong - fromlong) / 180.0) ;
    A = sin(deltalat / 2.0) * sin(deltalat / 2.0) + cos(lat1) * cos(lat2) * sin(deltalon / 2.0) * sin(deltalon / 2.0);
    C = 2.0 * atan2(sqrt(A), sqrt(1.0 - A));
    RETURN (R * C) / 1000.0;

END;
$$ LANGUAGE plpgsql;

DROP FUNCTION IF EXISTS synergypitbull.CalculateDistanceBetweenLocationsKMSingle;
CREATE OR REPLACE FUNCTION synergypitbull.CalculateDistanceBetweenLocationsKMSingle( fromcoord text, tocoord text)
                                                                RETURNS DOUBLE PRECISION AS $$
DECLARE
    fromlat DOUBLE PRECISION;
    fromlong DOUBLE PRECISION;
    tolat DOUBLE PRECISION;
    tolong DOUBLE PRECISION;
BEGIN
    fromlat = SPLIT_PART(fromcoord, ',', 1);
    fromlong = SPLIT_PART(fromcoord, ',', 2);
    tolat = SPLIT_PART(tocoord, ',', 1);
    tolong = SPLIT_PART(tocoord, ',', 2);
    return synergypitbull.CalculateDistanceBetweenLocationsKM(fromlat,fromlong,tolat,tolong);
END;
$$ LANGUAGE plpgsql;";

        public override int Id => 505;
        public override string Name => "s505_CreateAnalyzeFunctions";
        public override DatabasetypeEnum Databasetype { get => DatabasetypeEnum.MainApplicationDB; }
        /// <summary>
        /// Marked repeatable; the script tolerates reruns because each function is dropped if
        /// present and then created again.
        /// </summary>
        public override bool IsRepeatable => true; 
        protected override string Script => Query;

        public s505_CreateAnalyzeFunctions(BootstrapPersistentData bsd) : base(bsd)
        {
            // Concatenation order sets execution order: the score function first, then the two
            // distance functions. The semicolon ending the first string keeps the join a valid
            // statement boundary.
            Query = CultureScoreScript + GeoCalcScript;
        }
    }
}
