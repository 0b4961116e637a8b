/*
 * Builds three fixed clinical workflows as data objects: alternatives to PAP for adult OSA,
 * behavioral treatment for adult chronic insomnia, and diagnostic testing for suspected adult OSA.
 * Each workflow holds the questions to ask, with their option values, plus retrieval query text,
 * the same three follow-up actions, and candidate recommendations. Each candidate carries an
 * ordered list of rules, and each rule ties a set of answer conditions to a status (applies,
 * potentially_applies, needs_info or not_applicable) and a rationale. Small helpers compose these
 * pieces: Single appends an unknown option to every question, Adult puts an adult-age condition
 * first in a rule, and Candidate puts two age-guard rules first in every candidate. Nothing is
 * cached, so All builds new objects on each read.
 */
namespace PeldaTia.ClassLibrary.Workflows;

public static class BuiltInWorkflowCatalog
{
    /// <summary>
    /// SurgeryUrl and SurgerySource are shared by the three generated surgical-referral candidates
    /// and the airway-abnormality candidate, so all four cite the same document under the same
    /// label. Osa2009Url is cited by both the weight-management and positional-therapy candidates;
    /// the other constants are each used by one OSA-alternatives candidate.
    /// </summary>
    private const string SurgeryUrl = "https://clinical-guidelines.example/wp-content/uploads/2022/03/Referral_OSA_Surgical_Consultation_Guideline_at_a_Glance.pdf";
    private const string SurgerySource = "BELDATIX 2021 · Surgical consultation for adults with OSA";
    private const string OralUrl = "https://clinical-guidelines.example/wp-content/uploads/2017/07/Oral_appliance-OSA.pdf";
    private const string PapUrl = "https://clinical-guidelines.example/clinical-guideline-pap-therapy/";
    private const string Osa2009Url = "https://clinical-guidelines.example/resources/clinicalguidelines/osa_adults.pdf";
    private const string FollowUpUrl = "https://pmc.ncbi.nlm.nih.gov/articles/PMC8314660/";

    /// <summary>
    /// The property is expression-bodied, so every read calls all three builders again and returns
    /// new definitions, lists and variables. A caller that mutates one result does not change what
    /// the next read returns. The order is fixed: OSA alternatives, insomnia, then testing.
    /// </summary>
    public static IReadOnlyList<WorkflowCatalogDefinition> All => [OsaAlternatives(), InsomniaBehavioral(), OsaTesting()];

    /// <summary>
    /// Converts the caller's (Value, Label) pairs into options in the given order and always
    /// appends "unknown" as the last option, so every variable in this catalog offers an explicit
    /// not-assessed answer. For example, Age() yields adult, pediatric, unknown. Kind, bounds,
    /// Required and Hint are not set here; callers such as the BMI and feature variables change
    /// them on the returned object afterwards.
    /// </summary>
    private static WorkflowCatalogVariable Single(string key, string label, string question, params (string Value, string Label)[] options) =>
        new()
        {
            Key = key,
            ShortLabel = label,
            Question = question,
            Options = [.. options.Select(o => new WorkflowCatalogOption(o.Value, o.Label)),
                new WorkflowCatalogOption("unknown", "Unknown / not assessed")]
        };

    /// <summary>
    /// Every workflow lists this variable first. Its key age_group is the one that Candidate's
    /// guard rules and Adult's leading condition test, so renaming the key or its adult/pediatric
    /// values would silently detach those rules.
    /// </summary>
    private static WorkflowCatalogVariable Age() => Single("age_group", "Age group", "Is the patient an adult?",
        ("adult", "Adult (18+)"), ("pediatric", "Under 18"));

    /// <summary>
    /// Conditions store a variable key, an operator name and a text value. Eq uses "eq" for
    /// single-choice answers, and Has uses "contains" for the multi-select clinical_features
    /// variable.
    /// </summary>
    private static WorkflowCatalogCondition Eq(string key, string value) => new(key, "eq", value);
    private static WorkflowCatalogCondition Has(string key, string value) => new(key, "contains", value);
    /// <summary>
    /// Num always targets the bmi key and passes the threshold as text: Num("gte", "25") produces
    /// (bmi, gte, "25"). Any numeric condition on another variable would need its own helper.
    /// </summary>
    private static WorkflowCatalogCondition Num(string op, string value) => new("bmi", op, value);

    /// <summary>
    /// Copies the condition array into the rule in the order given. A call with no conditions gives
    /// a rule with an empty condition list.
    /// </summary>
    private static WorkflowCatalogRule Rule(string status, string rationale, params WorkflowCatalogCondition[] conditions) =>
        new() { Status = status, Rationale = rationale, Conditions = [.. conditions] };

    /// <summary>
    /// Puts age_group eq adult ahead of the caller's conditions. For example, Adult("applies", ...,
    /// Eq("pap_status", "intolerant")) has two conditions: age_group = adult and then pap_status =
    /// intolerant. A rule built this way therefore never names a non-adult case.
    /// </summary>
    private static WorkflowCatalogRule Adult(string status, string rationale, params WorkflowCatalogCondition[] conditions) =>
        Rule(status, rationale, [Eq("age_group", "adult"), .. conditions]);

    /// <summary>
    /// Every candidate in the catalog goes through this method, so its rule list always starts with
    /// the same two guards: needs_info when age_group is "missing" (empty value) and not_applicable
    /// when it is pediatric. The caller's rules follow in their given order. Strength may be null;
    /// pap-optimization, follow-up-testing and psg-outside-hsat-population pass null.
    /// </summary>
    private static WorkflowCatalogCandidate Candidate(string id, string title, string source, string url, string? strength, string anchor, params WorkflowCatalogRule[] rules) => new()
    {
        Id = id,
        Title = title,
        SourceLabel = source,
        SourceUrl = url,
        Strength = strength,
        AnchorPhrase = anchor,
        Rules = [
            Rule("needs_info", "Confirm adult age before matching an adult recommendation.",
                new WorkflowCatalogCondition("age_group", "missing", "")),
            Rule("not_applicable", "This workflow covers adults; pediatric care requires separate guidance.",
                Eq("age_group", "pediatric")),
            ..rules
        ]
    };

    /// <summary>
    /// A collection expression inside a method body, so each call creates a new list. Each workflow
    /// gets its own list with the same three entries keyed patient_explanation, guidance_summary
    /// and visit_checklist. Message is phrased in the clinician's voice, while Instructions holds
    /// the longer directions for producing the text, including citing and keeping uncertainty.
    /// </summary>
    private static List<WorkflowCatalogAction> StandardActions() =>
    [
        new() { Key = "patient_explanation", Label = "Patient explanation", Message = "Create a plain-language explanation for me to discuss with the patient.", Instructions = "Write a plain-language explanation for the clinician to adapt when discussing this case. Cover only applicable or potentially applicable guidance and preserve its uncertainty. Do not infer missing facts or make treatment decisions. Cite retrieved guideline claims for clinician verification." },
        new() { Key = "guidance_summary", Label = "Guidance summary", Message = "Summarize the applicable guidance for this case with citations.", Instructions = "Summarize the stated case facts, applicable guidance, recommendation strengths, and unresolved information. Cite retrieved recommendations. Preserve uncertainty and exclusions; do not invent examination findings or treatment decisions." },
        new() { Key = "visit_checklist", Label = "Visit checklist", Message = "Make a visit checklist from this guidance.", Instructions = "Create a short checklist of missing facts, evidence-supported discussion topics, and follow-up needs. Cite recommendations. Keep unknown facts as questions and distinguish discussion from treatment orders." }
    ];

    /// <summary>
    /// All six candidates are built through Cbt and CbtRule. Every recommendation-specific rule
    /// therefore requires an adult with chronic_insomnia = yes, and chronic_insomnia = no gives
    /// not_applicable. restriction_cautions = present lowers CBT-I and brief therapy to
    /// potentially_applies and sleep restriction to needs_info; mobility_cautions does the same for
    /// stimulus control. Relaxation and avoid-hygiene-only add no further condition. Trace for an
    /// adult with an established diagnosis and present restriction cautions on multicomponent-cbti:
    /// the two age guards, the diagnosis guard, then the "present" rule (potentially_applies), then
    /// the "absent" rule (applies).
    /// </summary>
    private static WorkflowCatalogDefinition InsomniaBehavioral() => new()
    {
        Key = "adult-insomnia-behavioral",
        Title = "Adult chronic insomnia: behavioral treatment",
        Objective = "Discuss behavioral treatment options for an adult with established chronic insomnia disorder.",
        DetectionDescription = "A specific adult with chronic insomnia needs a behavioral treatment plan, CBT-I discussion, or next steps after sleep hygiene alone.",
        RoutingTerms = ["insomnia", "cbt-i", "cbti", "sleep hygiene", "sleep restriction", "stimulus control"],
        EntryExamples = ["My adult patient has diagnosed chronic insomnia despite sleep hygiene advice. Walk me through behavioral treatment options."],
        Exclusions = "Acute insomnia, diagnosis not yet established, pediatric care, medication selection, combined medication/behavioral treatment, and prescribing a sleep-restriction schedule. This 2021 behavioral template does not implement the separate 2026 combination-treatment guideline. Staff clinical and corpus review required.",
        Variables =
        [
            Age(),
            Single("chronic_insomnia", "Established diagnosis", "Has chronic insomnia disorder been established after clinical evaluation?", ("yes", "Yes"), ("no", "No")),
            Single("restriction_cautions", "Sleep-restriction cautions", "Have sleep-restriction safety concerns been assessed?", ("present", "High-risk driving/machinery work, mania/hypomania vulnerability, poorly controlled seizures, or excessive sleepiness"), ("absent", "Assessed: none of these concerns")),
            Single("mobility_cautions", "Stimulus-control adaptations", "Are mobility limitations, fall risk, or sedative-hypnotic use relevant to getting out of bed at night?", ("present", "Yes: individual adaptations needed"), ("absent", "Assessed: no such concerns")),
            Single("prior_behavioral_treatment", "Previous approach", "What behavioral treatment has the patient already received?", ("none", "None"), ("hygiene_only", "Sleep hygiene only"), ("cbti", "Multicomponent CBT-I"), ("other", "Other behavioral treatment"))
        ],
        RetrievalQueries =
        [
            "Edinger 2021 chronic insomnia adults multicomponent cognitive behavioral therapy strong brief therapies conditional",
            "Edinger 2021 stimulus control sleep restriction relaxation sleep hygiene single component conditional contraindications mania seizures daytime sleepiness"
        ],
        Actions = StandardActions(),
        Candidates =
        [
            Cbt("multicomponent-cbti", "Offer multicomponent CBT-I", "STRONG", "multicomponent cognitive behavioral therapy",
                CbtRule("potentially_applies", "CBT-I is recommended; a trained clinician should adapt components for the identified safety concerns.", Eq("restriction_cautions", "present")),
                CbtRule("applies", "Established adult chronic insomnia matches the CBT-I population. Plan delivery with a trained clinician.", Eq("restriction_cautions", "absent"))),
            Cbt("brief-insomnia-therapy", "Consider a brief multicomponent insomnia therapy", "CONDITIONAL", "brief therapies for insomnia",
                CbtRule("potentially_applies", "A brief approach may be considered; adapt any sleep-restriction component to the identified concerns.", Eq("restriction_cautions", "present")),
                CbtRule("applies", "A brief multicomponent approach is a conditional option; discuss access and preference.", Eq("restriction_cautions", "absent"))),
            Cbt("stimulus-control", "Consider stimulus control", "CONDITIONAL", "stimulus control",
                CbtRule("potentially_applies", "Individualize nighttime instructions for mobility, falls, or sedative use.", Eq("mobility_cautions", "present")),
                CbtRule("applies", "Stimulus control is a conditional single-component option.", Eq("mobility_cautions", "absent"))),
            Cbt("sleep-restriction", "Assess suitability for clinician-guided sleep restriction", "CONDITIONAL", "sleep restriction therapy",
                CbtRule("needs_info", "Safety concerns need clinician assessment before sleep restriction. This workflow does not prescribe time in bed.", Eq("restriction_cautions", "present")),
                CbtRule("applies", "Sleep restriction is a conditional option with clinical monitoring; no schedule is generated here.", Eq("restriction_cautions", "absent"))),
            Cbt("relaxation", "Consider relaxation therapy", "CONDITIONAL", "relaxation therapy",
                CbtRule("applies", "Relaxation is a conditional single-component option; discuss patient preference.")),
            Cbt("avoid-hygiene-only", "Use more than sleep hygiene alone", "CONDITIONAL", "sleep hygiene as a single-component therapy",
                CbtRule("applies", "Sleep hygiene alone is not recommended as treatment for established chronic insomnia."))
        ]
    };

    // Returns a candidate guarded by the established-diagnosis rule that is
    // shared by every assessment-based chronic-insomnia recommendation.
    internal static WorkflowCatalogCandidate Cbt(
        string id, string title, string strength, string anchor,
        params WorkflowCatalogRule[] rules) =>
        Candidate(id, title, "BELDATIX 2021 · Behavioral and psychological treatments for chronic insomnia",
            "https://pmc.ncbi.nlm.nih.gov/articles/PMC7853203/", strength, anchor,
            [Adult("not_applicable", "Establish the diagnosis before applying this chronic-insomnia treatment guidance.",
                Eq("chronic_insomnia", "no")), .. rules]);

    /// <summary>
    /// The resulting conditions are age_group = adult, chronic_insomnia = yes, and then the extras.
    /// For example, CbtRule("applies", ..., Eq("restriction_cautions", "absent")) yields three
    /// conditions. A call with no extras, as for relaxation, yields just the first two.
    /// </summary>
    internal static WorkflowCatalogRule CbtRule(
        string status, string rationale, params WorkflowCatalogCondition[] conditions) =>
        Adult(status, rationale, [Eq("chronic_insomnia", "yes"), .. conditions]);

    /// <summary>
    /// The BMI and clinical-features variables are built first as locals because they need
    /// properties changed after Single creates them, before they go into the Variables list.
    /// </summary>
    private static WorkflowCatalogDefinition OsaAlternatives()
    {
        // BMI keeps three band options (plus unknown) even though it becomes numeric below. The
        // weight-management and surgical-referral rules test both the band values through Eq and
        // exact values through Num, so each has a rule for either kind of answer.
        var bmi = Single("bmi", "BMI", "What is the patient's BMI?",
            ("lt35", "Under 35"), ("35to39", "35–39.9"), ("ge40", "40 or higher"));
        // The Kind, Minimum and Maximum settings replace the single-choice setup from Single. The
        // 10 to 100 range is stored on the variable; no code here checks values against it.
        bmi.Kind = "number";
        bmi.Minimum = 10;
        bmi.Maximum = 100;
        // The hint matches the weight-management rules, where the lt35 band only gives
        // potentially_applies because it cannot separate BMI 24 from BMI 31.
        bmi.Hint = "Enter an exact BMI when available; under 35 does not establish whether the patient is overweight.";

        // "none" is a real option meaning the features were assessed and absent. The
        // positional-therapy candidate tests it with Has("clinical_features", "none") to give
        // not_applicable, separately from the "positional" match.
        var clinicalFeatures = Single("clinical_features", "Also present", "Which features have been assessed?", ("eds", "Excessive daytime sleepiness"), ("hypertension", "Hypertension"), ("impaired_qol", "Impaired sleep-related quality of life"), ("positional", "Documented positional OSA"), ("none", "Assessed: none of these"));
        clinicalFeatures.Kind = "multi";
        // Required is false and the hint says unselected features are not absent. So an empty
        // selection is not "none": neither positional-therapy rule's "contains" condition names an
        // empty selection.
        clinicalFeatures.Required = false;
        clinicalFeatures.Hint = "Select none only after assessment. Unselected features are not assumed absent.";

        // With airway_abnormality = yes, pap-first-airway-abnormality gives each pap_status its
        // own result: not_tried applies, unaccepting needs_info, and intolerant or inadequate
        // adherence not_applicable. Weight management covers both BMI forms. Bands 35to39 and ge40
        // apply and lt35 is potentially_applies; an exact value of 31 meets gte 25 and applies,
        // and 22 meets lt 25 and is not_applicable. Follow-up testing never returns applies, and
        // it has no rule for not_tried. Oral-appliance and PAP-optimization rules depend on
        // pap_status alone, with no BMI condition.
        return new()
        {
            Key = "osa-pap-alternatives",
            Title = "Adult OSA: PAP alternatives",
            Objective = "Apply adult OSA guidance when PAP is not tolerated, accepted, or adequately used.",
            DetectionDescription = "A specific adult with diagnosed OSA and PAP intolerance, refusal, or pressure-related poor adherence needs discussion of alternatives or next steps.",
            RoutingTerms = ["osa", "obstructive sleep apnea", "cpap", "pap", "oral appliance", "sleep surgeon", "bariatric"],
            EntryExamples = ["My adult patient has severe OSA, BMI 31, and cannot tolerate CPAP. Walk me through the alternatives."],
            Exclusions = "Pediatric OSA, central sleep apnea, diagnosis of suspected OSA, procedural selection, and general factual questions. Staff prototype: clinical and corpus review required before production.",
            Variables =
            [
                Age(),
                Single("osa_severity", "OSA severity", "What is the established OSA severity?", ("mild", "Mild"), ("moderate", "Moderate"), ("severe", "Severe")),
                Single("pap_status", "PAP experience", "What best describes the patient's PAP experience?", ("intolerant", "Tried PAP and cannot tolerate it"), ("unaccepting", "Declined PAP; prior trial not established"), ("inadequate_adherence_pressure", "Persistent poor adherence because of pressure-related side effects"), ("not_tried", "Has not tried PAP")),
                bmi,
                Single("airway_abnormality", "Major airway abnormality", "Is a major upper airway anatomic abnormality present?", ("yes", "Yes"), ("no", "No")),
                clinicalFeatures
            ],
            RetrievalQueries =
            [
                "discuss referral to a sleep surgeon with adults with OSA and BMI < 40 who are intolerant or unaccepting of PAP alternative treatment options",
                "discuss referral to a bariatric surgeon with adults with OSA and obesity class II/III BMI ≥35 who are intolerant or unaccepting of PAP",
                "persistent inadequate PAP adherence due to pressure-related side effects discuss referral to a sleep surgeon adjunctive or alternative treatment options",
                "recommend PAP as initial therapy for adults with OSA and a major upper airway anatomic abnormality prior to consideration of referral for upper airway surgery",
                "prescription of oral appliances rather than no treatment for adult patients with obstructive sleep apnea who are intolerant of CPAP therapy or prefer alternate therapy custom titratable appliance",
                "educational interventions behavioral and troubleshooting interventions telemonitoring during the initial period of PAP therapy CPAP or APAP over BPAP",
                "weight loss should be recommended for all overweight OSA patients positional therapy non-supine position secondary therapy bariatric surgery adjunctive",
                "follow-up PSG or HSAT is recommended to assess response to treatment with non-PAP interventions oral appliance follow-up sleep testing"
            ],
            Actions = StandardActions(),
            Candidates =
            [
                SurgicalReferral("sleep-surgeon-referral", "Discuss sleep-surgeon referral (BMI below 40 population)", false, false),
                SurgicalReferral("bariatric-surgeon-referral", "Discuss bariatric-surgeon referral", true, false),
                SurgicalReferral("sleep-surgeon-referral-adherence", "Discuss sleep-surgeon referral for pressure-related adherence problems", false, true),
                Candidate("pap-first-airway-abnormality", "Discuss initial PAP with a major airway abnormality",
                    SurgerySource, SurgeryUrl, "CONDITIONAL", "major upper airway anatomic abnormality",
                    Adult("not_applicable", "No major airway abnormality is reported.", Eq("airway_abnormality", "no")),
                    Adult("applies", "Major anatomy and no prior PAP trial match the initial-therapy population.", Eq("airway_abnormality", "yes"), Eq("pap_status", "not_tried")),
                    Adult("needs_info", "Declining PAP does not establish whether PAP was previously tried. Clarify the trial history.", Eq("airway_abnormality", "yes"), Eq("pap_status", "unaccepting")),
                    Adult("not_applicable", "A previous PAP trial is established; this initial-therapy recommendation addresses a different stage.", Eq("airway_abnormality", "yes"), Eq("pap_status", "intolerant")),
                    Adult("not_applicable", "PAP is already being used; assess the separate adherence/referral guidance.", Eq("airway_abnormality", "yes"), Eq("pap_status", "inadequate_adherence_pressure"))),
                Candidate("oral-appliance", "Consider oral-appliance therapy", "BELDATIX/AADSM 2015 · Oral appliance therapy",
                    OralUrl, "STANDARD", "intolerant of CPAP therapy or prefer alternate therapy",
                    Adult("applies", "PAP intolerance matches the recommendation's population; assess dental suitability and efficacy follow-up.", Eq("pap_status", "intolerant")),
                    Adult("applies", "Preference for an alternative matches the recommendation. Declining PAP does not establish a prior trial, including in severe OSA.", Eq("pap_status", "unaccepting")),
                    Adult("potentially_applies", "Clarify whether the patient prefers an alternative if adherence cannot be improved.", Eq("pap_status", "inadequate_adherence_pressure")),
                    Adult("potentially_applies", "PAP has not been tried; confirm preference for an alternative before selecting oral-appliance therapy.", Eq("pap_status", "not_tried"))),
                Candidate("pap-optimization", "Discuss PAP education and adherence support",
                    "BELDATIX 2019 · PAP treatment", PapUrl, null, "educational interventions",
                    Adult("applies", "Discuss education with PAP initiation and support during the initial treatment period; individualize interface and troubleshooting.", Eq("pap_status", "not_tried")),
                    Adult("potentially_applies", "PAP adherence needs review. Confirm treatment stage before applying initial-period behavioral, troubleshooting, or telemonitoring recommendations.", Eq("pap_status", "inadequate_adherence_pressure")),
                    Adult("potentially_applies", "Review why PAP failed and whether a supported reattempt is acceptable.", Eq("pap_status", "intolerant")),
                    Adult("potentially_applies", "Discuss education and preferences; refusal is not proof that a PAP trial occurred.", Eq("pap_status", "unaccepting"))),
                Candidate("weight-management", "Discuss weight loss alongside primary OSA treatment",
                    "BELDATIX 2009 · Adult OSA management", Osa2009Url, "GUIDELINE / OPTION", "Weight loss should be recommended for all overweight OSA patients",
                    Adult("applies", "The reported BMI band establishes obesity; weight management accompanies primary OSA treatment.", Eq("bmi", "35to39")),
                    Adult("applies", "The reported BMI band establishes obesity; weight management accompanies primary OSA treatment.", Eq("bmi", "ge40")),
                    Adult("potentially_applies", "Under 35 alone does not establish overweight; clarify whether BMI is at least 25.", Eq("bmi", "lt35")),
                    Adult("applies", "BMI is at least 25; discuss weight loss with primary OSA therapy.", Num("gte", "25")),
                    Adult("not_applicable", "The measured BMI is below the overweight range addressed by this item.", Num("lt", "25"))),
                Candidate("positional-therapy", "Consider positional therapy when positional dependence is documented",
                    "BELDATIX 2009 · Adult OSA management", Osa2009Url, "GUIDELINE", "Positional therapy",
                    Adult("applies", "Documented positional OSA supports consideration as secondary therapy. PSG should establish correction before it becomes primary therapy.", Has("clinical_features", "positional")),
                    Adult("not_applicable", "The selected assessment reports none of these features, including positional dependence.", Has("clinical_features", "none"))),
                Candidate("follow-up-testing", "Plan efficacy testing if a non-PAP therapy is started",
                    "BELDATIX 2021 · Longitudinal PSG/HSAT guidance", FollowUpUrl, null, "non-PAP interventions",
                    Adult("potentially_applies", "If a non-PAP treatment is selected, plan objective response assessment. Treatment selection or initiation has not yet been established.", Eq("pap_status", "intolerant")),
                    Adult("potentially_applies", "If a non-PAP treatment is selected, plan objective response assessment. Declining PAP does not itself establish a new treatment.", Eq("pap_status", "unaccepting")),
                    Adult("potentially_applies", "If a non-PAP treatment is selected, plan objective response assessment.", Eq("pap_status", "inadequate_adherence_pressure")))
            ]
        };
    }

    /// <summary>
    /// Generates one surgical-referral candidate from two flags. bariatric chooses the BMI
    /// population (35 and above, versus below 40 for a sleep surgeon). adherence chooses which PAP
    /// experiences are in scope. Traced for bariatric = false and adherence = false: two
    /// experiences times (three band rules plus two numeric rules) gives 10 rules, then two
    /// not_applicable rules for the remaining experiences. Candidate's two age guards bring the
    /// total to 14.
    /// </summary>
    private static WorkflowCatalogCandidate SurgicalReferral(string id, string title, bool bariatric, bool adherence)
    {
        var rules = new List<WorkflowCatalogRule>();
        // The adherence variant matches only pressure-related poor adherence. The other two
        // variants match intolerance and refusal; the three calls in OsaAlternatives never set
        // both flags.
        var experiences = adherence ? new[] { "inadequate_adherence_pressure" } : new[] { "intolerant", "unaccepting" };
        foreach (var experience in experiences)
        {
            // Every band gets a rule for each in-scope experience, including bands outside the
            // population. So for each experience, every band value has its own rule, which gives
            // either applies or the explanatory not_applicable text.
            foreach (var bmi in new[] { "lt35", "35to39", "ge40" })
            {
                // The 35to39 band matches both populations. lt35 matches only the sleep surgeon
                // and ge40 matches only the bariatric surgeon. For example, bariatric with lt35
                // makes match false, so the rule is not_applicable with the threshold-35 text.
                var match = bariatric ? bmi != "lt35" : bmi != "ge40";
                rules.Add(Adult(match ? "applies" : "not_applicable",
                    match ? "The stated PAP experience and BMI match this referral-discussion population." : ReferralOutside(bariatric),
                    Eq("pap_status", experience), Eq("bmi", bmi)));
            }
            // The numeric pair splits at the same edge as the bands. The bariatric variant applies
            // at gte 35 and the sleep-surgeon variant at lt 40. An exact BMI of 38 therefore
            // applies in both, while 40 applies only in the bariatric variant.
            rules.Add(Adult("applies", "The stated PAP experience and measured BMI match this referral-discussion population.",
                Eq("pap_status", experience), Num(bariatric ? "gte" : "lt", bariatric ? "35" : "40")));
            // This is the exact complement of the numeric rule above (lt 35 or gte 40). Every
            // numeric BMI falls under one of the two for a given experience.
            rules.Add(Adult("not_applicable", ReferralOutside(bariatric),
                Eq("pap_status", experience), Num(bariatric ? "lt" : "gte", bariatric ? "35" : "40")));
        }
        // Except removes the experiences already handled, so each of the four pap_status values
        // ends up with rules in every variant. For the adherence variant, intolerant, unaccepting
        // and not_tried each get one not_applicable rule here.
        foreach (var experience in new[] { "intolerant", "unaccepting", "inadequate_adherence_pressure", "not_tried" }.Except(experiences))
            rules.Add(Adult("not_applicable", "This stated PAP experience does not match this specific referral recommendation's population; review the other guidance items.",
                Eq("pap_status", experience)));
        // The adherence variant is labelled CONDITIONAL and both others STRONG. The anchor check
        // tests bariatric before adherence, so the bariatric anchor would win if both flags were
        // set.
        return Candidate(id, title, SurgerySource, SurgeryUrl, adherence ? "CONDITIONAL" : "STRONG",
            bariatric ? "discuss referral to a bariatric surgeon" : adherence ? "persistent inadequate PAP adherence due to pressure-related side effects" : "discuss referral to a sleep surgeon with adults with OSA and BMI < 40", [.. rules]);
    }

    /// <summary>
    /// The bariatric text names the lower threshold of 35. The sleep-surgeon text explains the
    /// 40-and-above case, and both say the result is a population match rather than a decision
    /// against referral.
    /// </summary>
    private static string ReferralOutside(bool bariatric) => bariatric
        ? "BMI is below this recommendation's population threshold of 35. This is a population match, not an independent surgical eligibility decision."
        : "BMI is outside this recommendation's below-40 population. The guideline does not prohibit individualized referral discussion at BMI 40 or higher.";

    /// <summary>
    /// test_stage splits the five candidates, and several rules use "neq" so that any stage other
    /// than the one named excludes the item. psg-or-hsat applies only when suspicion, no prior
    /// testing, no PSG-favoring comorbidity, no barriers and the met risk criterion all hold; each
    /// failing fact has its own not_applicable rule. psg-after-hsat applies to each of the three
    /// HSAT outcomes and excludes none, psg_negative and positive. repeat-psg applies only to
    /// psg_negative with ongoing suspicion. psg-comorbidity excludes confirmed OSA and an absent
    /// comorbidity before its applies rule.
    /// </summary>
    private static WorkflowCatalogDefinition OsaTesting() => new()
    {
        Key = "adult-osa-diagnostic-testing",
        Title = "Adult suspected OSA: diagnostic testing",
        Objective = "Match an adult suspected-OSA case to PSG or HSAT diagnostic guidance.",
        DetectionDescription = "A specific adult with suspected, not yet established, OSA needs a choice of HSAT versus PSG, or next steps after a negative, inconclusive, or technically inadequate sleep test.",
        RoutingTerms = ["hsat", "psg", "home sleep apnea test", "home sleep test", "polysomnography", "suspected osa", "sleep study", "diagnostic testing"],
        EntryExamples = ["My adult patient has suspected OSA and a negative home sleep test. What should the next diagnostic step be?"],
        Exclusions = "Pediatric diagnosis, population screening, established-OSA treatment follow-up, and other primary sleep disorders. Testing accompanies a comprehensive sleep evaluation and appropriate follow-up. Staff clinical and corpus review required.",
        Variables =
        [
            Age(),
            Single("suspected_osa", "Clinical suspicion", "Does comprehensive sleep evaluation support suspected OSA?", ("yes", "Yes"), ("no", "No")),
            Single("test_stage", "Previous testing", "What diagnostic testing has been completed?", ("none", "None"), ("hsat_negative", "HSAT negative"), ("hsat_inconclusive", "HSAT inconclusive"), ("hsat_inadequate", "HSAT technically inadequate"), ("psg_negative", "Initial PSG negative"), ("positive", "OSA already confirmed")),
            Single("psg_indication", "Comorbidity assessment", "Is a condition favoring PSG over HSAT present?", ("present", "Significant cardiorespiratory disease, respiratory neuromuscular weakness, hypoventilation, chronic opioids, stroke, or severe insomnia"), ("absent", "Assessed: none of these conditions")),
            Single("hsat_other_barriers", "Other HSAT limitations", "Are other sleep disorders needing evaluation or factors preventing adequate HSAT acquisition/interpretation present?", ("present", "Yes"), ("absent", "Assessed: no such barriers")),
            Single("high_risk_criteria", "Moderate/severe OSA risk", "Is excessive daytime sleepiness present with at least two of loud habitual snoring, witnessed apnea/gasping/choking, and diagnosed hypertension?", ("yes", "Yes: criterion met"), ("no", "Assessed: criterion not met"))
        ],
        RetrievalQueries =
        [
            "Kapur 2017 uncomplicated adults increased risk moderate severe OSA polysomnography home sleep apnea testing excessive sleepiness two snoring witnessed apnea hypertension",
            "Kapur 2017 negative inconclusive technically inadequate home sleep apnea test polysomnography",
            "Kapur 2017 significant cardiorespiratory disease neuromuscular hypoventilation chronic opioid stroke severe insomnia PSG rather than HSAT",
            "Kapur 2017 initial polysomnography negative clinical suspicion second polysomnography"
        ],
        Actions = StandardActions(),
        Candidates =
        [
            Candidate("psg-or-hsat", "Discuss PSG or technically adequate HSAT for uncomplicated high-risk adults",
                "BELDATIX 2017 · Diagnostic testing for adult OSA", "https://clinical-guidelines.example/wp-content/uploads/2017/07/diagnostic-testing-OSA.pdf", "STRONG", "uncomplicated adult patients",
                Adult("not_applicable", "This is an initial diagnostic pathway, and testing has already been completed.", new WorkflowCatalogCondition("test_stage", "neq", "none")),
                Adult("not_applicable", "A PSG-favoring comorbidity lies outside the uncomplicated HSAT population.", Eq("psg_indication", "present")),
                Adult("not_applicable", "Another sleep disorder or acquisition barrier lies outside the uncomplicated HSAT population.", Eq("hsat_other_barriers", "present")),
                Adult("not_applicable", "The guideline's increased-risk criterion is not met; this does not rule out OSA. Consider the PSG pathway.", Eq("high_risk_criteria", "no")),
                Adult("applies", "The initial-testing scenario matches the uncomplicated increased-risk population. HSAT requires appropriate equipment, interpretation, and follow-up.",
                    Eq("suspected_osa", "yes"), Eq("test_stage", "none"), Eq("psg_indication", "absent"), Eq("hsat_other_barriers", "absent"), Eq("high_risk_criteria", "yes"))),
            Candidate("psg-comorbidity", "Use PSG when relevant comorbidity favors laboratory testing",
                "BELDATIX 2017 · Diagnostic testing for adult OSA", "https://clinical-guidelines.example/wp-content/uploads/2017/07/diagnostic-testing-OSA.pdf", "STRONG", "significant cardiorespiratory disease",
                Adult("not_applicable", "OSA is already confirmed; this diagnostic recommendation does not decide longitudinal follow-up.", Eq("test_stage", "positive")),
                Adult("not_applicable", "The named comorbidity group was assessed as absent.", Eq("psg_indication", "absent")),
                Adult("applies", "Suspected OSA with a named comorbidity supports PSG instead of HSAT.", Eq("suspected_osa", "yes"), Eq("psg_indication", "present"))),
            // A negative criterion supports a diagnostic pathway discussion; it is not an
            // OSA exclusion. Remaining pretest probability and hazard are clinician judgments.
            Candidate("psg-outside-hsat-population", "Discuss PSG when suspected OSA falls outside the HSAT population",
                "BELDATIX 2017 · Diagnostic testing for adult OSA", "https://clinical-guidelines.example/wp-content/uploads/2017/07/diagnostic-testing-OSA.pdf", null, "comprehensive sleep evaluation",
                Adult("not_applicable", "This item addresses initial testing.", new WorkflowCatalogCondition("test_stage", "neq", "none")),
                Adult("applies", "OSA remains suspected although the HSAT increased-risk criterion is not met; laboratory testing remains appropriate.", Eq("suspected_osa", "yes"), Eq("test_stage", "none"), Eq("high_risk_criteria", "no")),
                Adult("applies", "A sleep-disorder assessment or acquisition barrier prevents use of the uncomplicated HSAT pathway.", Eq("suspected_osa", "yes"), Eq("test_stage", "none"), Eq("hsat_other_barriers", "present"))),
            Candidate("psg-after-hsat", "Perform PSG after a nondiagnostic HSAT",
                "BELDATIX 2017 · Diagnostic testing for adult OSA", "https://clinical-guidelines.example/wp-content/uploads/2017/07/diagnostic-testing-OSA.pdf", "STRONG", "negative, inconclusive, or technically inadequate",
                Adult("applies", "A negative HSAT requires PSG in this suspected-OSA diagnostic pathway.", Eq("suspected_osa", "yes"), Eq("test_stage", "hsat_negative")),
                Adult("applies", "An inconclusive HSAT requires PSG.", Eq("suspected_osa", "yes"), Eq("test_stage", "hsat_inconclusive")),
                Adult("applies", "A technically inadequate HSAT requires PSG.", Eq("suspected_osa", "yes"), Eq("test_stage", "hsat_inadequate")),
                Adult("not_applicable", "No HSAT has been completed.", Eq("test_stage", "none")),
                Adult("not_applicable", "The reported result is from PSG, not HSAT.", Eq("test_stage", "psg_negative")),
                Adult("not_applicable", "Testing already established OSA.", Eq("test_stage", "positive"))),
            Candidate("repeat-psg", "Consider a second PSG if suspicion persists",
                "BELDATIX 2017 · Diagnostic testing for adult OSA", "https://clinical-guidelines.example/wp-content/uploads/2017/07/diagnostic-testing-OSA.pdf", "WEAK", "a second polysomnogram",
                Adult("applies", "An initial negative PSG with ongoing clinical suspicion matches the weak recommendation to consider a second PSG.", Eq("suspected_osa", "yes"), Eq("test_stage", "psg_negative")),
                Adult("not_applicable", "No persisting clinical suspicion is reported.", Eq("suspected_osa", "no")),
                Adult("not_applicable", "The reported testing stage is not a negative initial PSG.", new WorkflowCatalogCondition("test_stage", "neq", "psg_negative")))
        ]
    };
}
